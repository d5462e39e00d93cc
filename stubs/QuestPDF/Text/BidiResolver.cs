// Part of the QuestPDF stand-in: the Unicode bidirectional algorithm (UAX #9) in the compact form the reports
// need: explicit embeddings, overrides and isolates, weak and neutral types, implicit levels. Reordering is in TextLayout.
using System.Globalization;

namespace QuestPDF.Text;

internal enum BidiClass { L, R, AL, EN, ES, ET, AN, CS, NSM, BN, B, S, WS, ON, LRE, LRO, RLE, RLO, PDF, LRI, RLI, FSI, PDI }

internal static class BidiResolver
{
    public static BidiClass ClassOf(char c)
    {
        switch (c)
        {
            case '\u200E': return BidiClass.L;
            case '\u200F': return BidiClass.R;
            case '\u061C': return BidiClass.AL;
            case '\u202A': return BidiClass.LRE;
            case '\u202B': return BidiClass.RLE;
            case '\u202C': return BidiClass.PDF;
            case '\u202D': return BidiClass.LRO;
            case '\u202E': return BidiClass.RLO;
            case '\u2066': return BidiClass.LRI;
            case '\u2067': return BidiClass.RLI;
            case '\u2068': return BidiClass.FSI;
            case '\u2069': return BidiClass.PDI;
            case '\t': case '\u001F': case '\u000B': return BidiClass.S;
            case '\n': case '\r': case '\u001C': case '\u001D': case '\u001E': case '\u0085': case '\u2029': return BidiClass.B;
            case ' ': case '\u000C': case '\u1680': case '\u2028': case '\u205F': case '\u3000': return BidiClass.WS;
            case '+': case '-': case '\u2212': case '\uFB29': case '\uFE62': case '\uFE63': case '\uFF0B': case '\uFF0D': return BidiClass.ES;
            case '#': case '$': case '%': case '\u00B0': case '\u00B1': case '\u066A': return BidiClass.ET;
            case ',': case '.': case '/': case ':': case '\u00A0': case '\u060C': case '\u202F': case '\u2044': return BidiClass.CS;
            case '\u066B': case '\u066C': case '\u06DD': case '\u08E2': return BidiClass.AN;
        }
        if (c >= '0' && c <= '9' || c >= '\u06F0' && c <= '\u06F9' || c >= '\u2070' && c <= '\u2079' || c >= '\u2080' && c <= '\u2089')
            return BidiClass.EN;
        if (c >= '\u0660' && c <= '\u0669' || c >= '\u0600' && c <= '\u0605')
            return BidiClass.AN;
        if (c >= '\u00A2' && c <= '\u00A5' || c >= '\u2030' && c <= '\u2034' || c >= '\u20A0' && c <= '\u20CF')
            return BidiClass.ET;
        if (c >= '\u2000' && c <= '\u200A')
            return BidiClass.WS;
        if (c < ' ' || c >= '\u007F' && c <= '\u009F' || c >= '\u200B' && c <= '\u200D' || c >= '\u2060' && c <= '\u2064' || c == '\uFEFF' || c == '\u00AD')
            return BidiClass.BN;
        var category = char.GetUnicodeCategory(c);
        if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark)
            return BidiClass.NSM;
        if (c >= '\u0590' && c <= '\u05FF' || c >= '\u07C0' && c <= '\u085F' || c >= '\uFB1D' && c <= '\uFB4F')
            return BidiClass.R;
        if (c >= '\u0600' && c <= '\u07BF' || c >= '\u0860' && c <= '\u08FF' || c >= '\uFB50' && c <= '\uFDFF' || c >= '\uFE70' && c <= '\uFEFF')
            return BidiClass.AL;
        // Classes are found per UTF-16 char, so each half of a surrogate pair counts as L, even
        // for a right-to-left letter outside the Basic Multilingual Plane; UAX #9 classifies whole
        // code points.
        return category switch
        {
            UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.LetterNumber or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse => BidiClass.L,
            UnicodeCategory.Format => BidiClass.BN,
            _ => BidiClass.ON
        };
    }

    /// <summary>
    /// Embedding levels of a paragraph's characters; <paramref name="hidden"/> marks the formatting characters
    /// that are not drawn.
    /// </summary>
    public static int[] Resolve(string text, bool rtl, out bool[] hidden)
    {
        var n = text.Length;
        var types = new BidiClass[n];
        var levels = new int[n];
        hidden = new bool[n];
        var removed = new bool[n];
        var baseLevel = rtl ? 1 : 0;

        var stack = new Stack<(int Level, BidiClass? Override, bool Isolate)>();
        stack.Push((baseLevel, null, false));
        for (var i = 0; i < n; i++)
        {
            var t = ClassOf(text[i]);
            var top = stack.Peek();
            switch (t)
            {
                case BidiClass.RLE or BidiClass.LRE or BidiClass.RLO or BidiClass.LRO:
                {
                    levels[i] = top.Level;
                    removed[i] = hidden[i] = true;
                    var odd = t is BidiClass.RLE or BidiClass.RLO;
                    var next = NextLevel(top.Level, odd);
                    // An embedding past depth 125 is dropped without being counted, so its
                    // matching PDF pops the embedding below it, whereas UAX #9 keeps an overflow
                    // count so that such a PDF pops nothing.
                    if (next <= 125)
                        stack.Push((next, t == BidiClass.RLO ? BidiClass.R : t == BidiClass.LRO ? BidiClass.L : null, false));
                    break;
                }
                case BidiClass.RLI or BidiClass.LRI or BidiClass.FSI:
                {
                    levels[i] = top.Level;
                    hidden[i] = true;
                    types[i] = top.Override ?? BidiClass.ON;
                    var odd = t == BidiClass.RLI || t == BidiClass.FSI && FirstStrongIsRtl(text, i + 1);
                    var next = NextLevel(top.Level, odd);
                    stack.Push((next <= 125 ? next : top.Level, null, true));
                    continue;
                }
                case BidiClass.PDI:
                {
                    if (stack.Any(x => x.Isolate))
                    {
                        while (!stack.Peek().Isolate)
                            stack.Pop();
                        stack.Pop();
                    }
                    top = stack.Peek();
                    levels[i] = top.Level;
                    hidden[i] = true;
                    types[i] = top.Override ?? BidiClass.ON;
                    continue;
                }
                case BidiClass.PDF:
                    levels[i] = top.Level;
                    removed[i] = hidden[i] = true;
                    if (stack.Count > 1 && !top.Isolate)
                        stack.Pop();
                    break;
                case BidiClass.BN:
                    levels[i] = top.Level;
                    removed[i] = true;
                    break;
                case BidiClass.B:
                    levels[i] = baseLevel;
                    break;
                default:
                    levels[i] = top.Level;
                    break;
            }
            types[i] = top.Override is { } forced && !removed[i] && t is not BidiClass.B ? forced : t;
        }

        // Resolve each run of one level (the isolating run sequences, approximated by level runs).
        var run = new List<int>();
        for (var i = 0; i <= n; i++)
        {
            if (i < n && removed[i])
                continue;
            if (i < n && (run.Count == 0 || levels[run[0]] == levels[i]))
            {
                run.Add(i);
                continue;
            }
            if (run.Count > 0)
            {
                var level = levels[run[0]];
                var before = Neighbour(levels, removed, run[0], -1, baseLevel);
                var after = Neighbour(levels, removed, run[^1], +1, baseLevel);
                ResolveRun(run, types, levels, level,
                    (Math.Max(level, before) & 1) == 1 ? BidiClass.R : BidiClass.L,
                    (Math.Max(level, after) & 1) == 1 ? BidiClass.R : BidiClass.L);
            }
            run.Clear();
            if (i < n)
                run.Add(i);
        }
        return levels;
    }

    private static int NextLevel(int level, bool odd) => odd ? (level + 1) | 1 : (level + 2) & ~1;

    private static bool FirstStrongIsRtl(string text, int from)
    {
        // The search ends at the first PDI and does not skip nested isolates, so a strong
        // character inside a nested isolate can decide the direction; UAX #9 skips the text from a
        // nested initiator to its matching PDI.
        for (var i = from; i < text.Length && text[i] != '\u2069'; i++)
        {
            var t = ClassOf(text[i]);
            if (t == BidiClass.L)
                return false;
            if (t is BidiClass.R or BidiClass.AL)
                return true;
        }
        return false;
    }

    private static int Neighbour(int[] levels, bool[] removed, int index, int step, int baseLevel)
    {
        for (var i = index + step; i >= 0 && i < levels.Length; i += step)
        {
            if (!removed[i])
                return levels[i];
        }
        return baseLevel;
    }

    private static bool IsNeutral(BidiClass t) => t is BidiClass.B or BidiClass.S or BidiClass.WS or BidiClass.ON;

    private static void ResolveRun(List<int> run, BidiClass[] types, int[] levels, int level, BidiClass sos, BidiClass eos)
    {
        var t = run.Select(i => types[i]).ToArray();
        var n = t.Length;

        // W1: marks take the type before them.
        for (var i = 0; i < n; i++)
            if (t[i] == BidiClass.NSM)
                t[i] = i == 0 ? sos : t[i - 1];

        // W2, W3: numbers after Arabic letters are Arabic numbers; Arabic letters are right to left.
        var strong = sos;
        for (var i = 0; i < n; i++)
        {
            if (t[i] is BidiClass.L or BidiClass.R or BidiClass.AL)
                strong = t[i];
            else if (t[i] == BidiClass.EN && strong == BidiClass.AL)
                t[i] = BidiClass.AN;
        }
        for (var i = 0; i < n; i++)
            if (t[i] == BidiClass.AL)
                t[i] = BidiClass.R;

        // W4: one separator between two numbers of a kind joins them.
        for (var i = 1; i < n - 1; i++)
        {
            if (t[i] == BidiClass.ES && t[i - 1] == BidiClass.EN && t[i + 1] == BidiClass.EN)
                t[i] = BidiClass.EN;
            else if (t[i] == BidiClass.CS && t[i - 1] == t[i + 1] && t[i - 1] is BidiClass.EN or BidiClass.AN)
                t[i] = t[i - 1];
        }

        // W5: terminators next to European numbers belong to them.
        for (var i = 0; i < n; i++)
        {
            if (t[i] != BidiClass.ET)
                continue;
            var end = i;
            while (end < n && t[end] == BidiClass.ET)
                end++;
            if (i > 0 && t[i - 1] == BidiClass.EN || end < n && t[end] == BidiClass.EN)
                for (var j = i; j < end; j++)
                    t[j] = BidiClass.EN;
            i = end - 1;
        }

        // W6, W7: leftover separators are neutral; European numbers after left-to-right text are left to right.
        strong = sos;
        for (var i = 0; i < n; i++)
        {
            if (t[i] is BidiClass.ES or BidiClass.ET or BidiClass.CS)
                t[i] = BidiClass.ON;
            if (t[i] is BidiClass.L or BidiClass.R)
                strong = t[i];
            else if (t[i] == BidiClass.EN && strong == BidiClass.L)
                t[i] = BidiClass.L;
        }

        // N1, N2: neutrals between two sides of one direction take it, others the embedding direction.
        var embedding = (level & 1) == 1 ? BidiClass.R : BidiClass.L;
        // Paired brackets (rule N0 of UAX #9) are not resolved, so each bracket takes its
        // direction from N1 and N2 alone, and the two halves of a pair may resolve differently.
        for (var i = 0; i < n; i++)
        {
            if (!IsNeutral(t[i]))
                continue;
            var end = i;
            while (end < n && IsNeutral(t[end]))
                end++;
            var left = i == 0 ? sos : Strength(t[i - 1]);
            var right = end == n ? eos : Strength(t[end]);
            var resolved = left == right ? left : embedding;
            for (var j = i; j < end; j++)
                t[j] = resolved;
            i = end - 1;
        }

        // I1, I2: implicit levels.
        for (var i = 0; i < n; i++)
        {
            var index = run[i];
            if ((level & 1) == 0)
                levels[index] = level + (t[i] == BidiClass.R ? 1 : t[i] is BidiClass.AN or BidiClass.EN ? 2 : 0);
            else
                levels[index] = level + (t[i] is BidiClass.L or BidiClass.EN or BidiClass.AN ? 1 : 0);
        }
    }

    private static BidiClass Strength(BidiClass t) => t is BidiClass.EN or BidiClass.AN ? BidiClass.R : t;
}
