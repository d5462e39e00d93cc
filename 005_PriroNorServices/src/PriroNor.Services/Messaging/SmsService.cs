/*
 * Sends SMS through an HTTP gateway that is configured only by templates, and keeps the gateway
 * settings, the message templates and a log of every attempt in the database. Settings live in a
 * single row that GetSettingsAsync creates on first use; the save, send, balance and template
 * methods all load or create that row through the same context. A send normalizes the number,
 * checks the enabled flag and the quiet hours, and stores the message as pending.
 * CallProviderAsync then fills the URL, headers and body with Fill and judges the reply by HTTP
 * status and an optional success marker. Before a reply or an error text is returned or logged,
 * Redact masks the credentials in it.
 */
using System.Text.RegularExpressions;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services.Messaging
{
    /// <summary>
    /// إرسال الرسائل القصيرة عبر بوّابة HTTP عامة (قالب URL أو طلب POST).
    /// المزوّد يُضبط كقالب من الشاشة.
    ///
    /// الرموز في القالب (تُستبدل بقيمة مشفَّرة):
    ///   {user} {pass} {sender} {to} {msg}
    /// في ترويسات الطلب تُستبدل الرموز نفسها دون تشفير، والترويسة الفارغة تُهمَل.
    /// </summary>
    public sealed class SmsService
    {
        /// <summary>
        /// The same context is used to load the settings row, the templates and the message log.
        /// SaveChangesAsync commits every change tracked on it.
        /// </summary>
        private readonly PriroNorDbContext db;
        /// <summary>
        /// This client is shared by the send, test and balance requests. Its timeout shows up in
        /// CallProviderAsync as a TaskCanceledException that the caller did not request.
        /// </summary>
        private readonly HttpClient http;
        /// <summary>
        /// This is the key of the only settings row. Every read and every create goes through this
        /// id.
        /// </summary>
        private const int SettingsId = 1;
        /// <summary>
        /// This is the largest number of characters of a provider reply or error text that is
        /// stored or shown. Longer text is cut and ends with an ellipsis.
        /// </summary>
        private const int ResponseLimit = 900;

        public SmsService(PriroNorDbContext db, HttpClient http)
        {
            this.db = db;
            this.http = http;
        }

        // ------------------------------------------------------------
        // الإعدادات والقوالب
        // ------------------------------------------------------------

        /// <summary>إعدادات الإرسال — صف واحد يُنشأ عند الحاجة.</summary>
        public async Task<SmsSettings> GetSettingsAsync(CancellationToken ct = default)
        {
            // If the row is found, it is returned tracked, so callers can change it and then save.
            SmsSettings? settings = await db.SmsSettings.FirstOrDefaultAsync(s => s.Id == SettingsId, ct);
            if (settings != null)
            {
                return settings;
            }

            // On first use a disabled row with the custom provider and the default country code is
            // created and saved at once. Later calls then find it.
            settings = new SmsSettings
            {
                Id = SettingsId,
                IsEnabled = false,
                ProviderCode = SmsProviderPresets.CustomCode,
                ProviderName = string.Empty,
                CountryCode = "966"
            };
            db.SmsSettings.Add(settings);
            await db.SaveChangesAsync(ct);
            return settings;
        }

        /// <summary>
        /// Saves the SMS provider settings (URL, credentials, templates)
        /// from the «مزوّد الرسائل» editor. Returns a <see cref="Result"/>
        /// so the UI can surface the exact validation message.
        /// </summary>
        public async Task<Result> SaveSettingsAsync(
            SmsSettings edited,
            CancellationToken ct = default)
        {
            // The tracked row is loaded first, so the edited values are copied onto it and no
            // second row is created.
            SmsSettings current = await GetSettingsAsync(ct);
            // The URL and the body are checked only when sending is being enabled. A disabled
            // configuration may be saved incomplete.
            if (edited.IsEnabled)
            {
                if (string.IsNullOrWhiteSpace(edited.SendUrl))
                {
                    return Result.Failure("لا يمكن تفعيل الإرسال بلا رابط مزوّد.", "NO_URL");
                }
                if (!Uri.TryCreate(RemovePlaceholders(edited.SendUrl),
                        UriKind.Absolute, out var target) ||
                    (target.Scheme != Uri.UriSchemeHttps &&
                     target.Scheme != Uri.UriSchemeHttp))
                {
                    return Result.Failure(
                        "رابط المزوّد غير صالح. يجب أن يبدأ بـ https:// أو http://.",
                        "BAD_URL");
                }
                if (edited.Method == SmsHttpMethod.Post &&
                    string.IsNullOrWhiteSpace(edited.BodyTemplate))
                {
                    return Result.Failure(
                        "طلب POST يحتاج قالب جسم الطلب.", "NO_BODY");
                }
            }
            // The quiet hours are checked even when sending is disabled. Equal from and to values
            // are allowed and mean that there is no quiet window.
            if (edited.QuietFromHour is < 0 or > 23 || edited.QuietToHour is < 0 or > 23)
            {
                return Result.Failure(
                    "ساعات الإمساك يجب أن تكون بين 0 و23.", "BAD_HOURS");
            }
            // Fields are copied one by one. LastBalance and LastBalanceAtUtc are not copied, so
            // the last balance stays after a save.
            current.IsEnabled = edited.IsEnabled;
            current.ProviderCode = edited.ProviderCode;
            current.ProviderName = edited.ProviderName;
            current.SendUrl = edited.SendUrl;
            current.Method = edited.Method;
            current.BodyFormat = edited.BodyFormat;
            current.BodyTemplate = edited.BodyTemplate;
            current.Headers = edited.Headers;
            current.Username = edited.Username;
            current.Password = edited.Password;
            current.SenderName = edited.SenderName;
            current.BalanceUrl = edited.BalanceUrl;
            // A blank country code falls back to the default, and any other code is trimmed.
            // NormalizePhone compares against this exact string.
            current.CountryCode = string.IsNullOrWhiteSpace(edited.CountryCode)
                ? "966"
                : edited.CountryCode.Trim();
            current.SuccessMarker = edited.SuccessMarker;
            current.TestNumber = edited.TestNumber;
            current.QuietFromHour = edited.QuietFromHour;
            current.QuietToHour = edited.QuietToHour;
            await db.SaveChangesAsync(ct);
            return Result.Success();
        }

        /// <summary>قوالب الرسائل مرتّبة.</summary>
        public async Task<List<SmsTemplate>> GetTemplatesAsync(CancellationToken ct = default)
        {
            return await db.SmsTemplates.OrderBy(t => t.SortOrder).ToListAsync(ct);
        }

        /// <summary>
        /// يُضيف القوالب العربية الجاهزة التي لا توجد بعد بنفس الرمز،
        /// ويُعيد عدد المضافة.
        /// </summary>
        public async Task<int> SeedTemplatesAsync(CancellationToken ct = default)
        {
            // The existing codes are read once. The comparison is ordinal and case-sensitive, so a
            // code that differs only in case counts as new.
            HashSet<string> existingCodes = (await db.SmsTemplates.Select(t => t.Code).ToListAsync(ct)).ToHashSet();
            int added = 0;
            foreach (var (code, title, body, sortOrder) in SmsDefaultTemplates.All)
            {
                if (!existingCodes.Contains(code))
                {
                    db.SmsTemplates.Add(new SmsTemplate
                    {
                        Code = code,
                        Title = title,
                        Body = body,
                        SortOrder = sortOrder,
                        IsEnabled = true
                    });
                    added++;
                }
            }
            // Nothing is saved when every default code is already present, and the method then
            // returns 0.
            if (added > 0)
            {
                await db.SaveChangesAsync(ct);
            }
            return added;
        }

        /// <summary>تعديل قالب أو إضافته برمز غير مستخدم.</summary>
        public async Task<Result<int>> SaveTemplateAsync(
            SmsTemplate template, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(template.Title))
            {
                return Result<int>.Failure("عنوان القالب مطلوب.", "NO_TITLE");
            }
            if (string.IsNullOrWhiteSpace(template.Body))
            {
                return Result<int>.Failure("نصّ الرسالة مطلوب.", "NO_BODY");
            }
            // The length limit is checked on the untrimmed body. Surrounding whitespace counts
            // toward the limit of 1000 characters.
            if (template.Body.Length > 1000)
            {
                return Result<int>.Failure("نصّ الرسالة يتجاوز ألف حرف.", "TOO_LONG");
            }
            SmsTemplate? entity = null;
            // An id of 0 means a new template. A nonzero id that matches no row is also treated as
            // new, and it goes through the duplicate-code check.
            if (template.Id != 0)
            {
                entity = await db.SmsTemplates.FirstOrDefaultAsync(t => t.Id == template.Id, ct);
            }
            if (entity == null)
            {
                // The code is only checked when a template is created. Editing an existing
                // template never changes its code.
                if (await db.SmsTemplates.AnyAsync(t => t.Code == template.Code, ct))
                {
                    return Result<int>.Failure("رمز القالب مستخدم.", "DUPLICATE");
                }
                entity = new SmsTemplate { Code = template.Code };
                db.SmsTemplates.Add(entity);
            }
            entity.Title = template.Title.Trim();
            entity.Body = template.Body.Trim();
            entity.IsEnabled = template.IsEnabled;
            entity.SortOrder = template.SortOrder;
            await db.SaveChangesAsync(ct);
            // The id is read after SaveChangesAsync, so a new template returns the key the
            // database assigned to it.
            return Result<int>.Success(entity.Id);
        }

        // ------------------------------------------------------------
        // النصّ والرقم — دوال نقية
        // ------------------------------------------------------------

        /// <summary>يستبدل الرموز {..} في القالب — نقيّة لتقبل الاختبار الوحدوي.</summary>
        public static string Render(string template, SmsTokens tokens)
        {
            // The token names match case-insensitively, so {Student} and {STUDENT} both take the
            // student value.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "student", tokens.Student },
                { "guardian", tokens.Guardian },
                { "grade", tokens.Grade },
                { "classroom", tokens.Classroom },
                { "school", tokens.School },
                { "degree", tokens.Degree },
                { "violation", tokens.Violation },
                { "action", tokens.Action },
                { "deduction", tokens.Deduction },
                { "date", tokens.Date },
                { "days", tokens.Days },
                { "msg", tokens.Message }
            };
            // A known token with a null value becomes empty. An unknown token such as {foo} is
            // left in the text as it is.
            string replaced = Regex.Replace(template, "\\{(\\w+)\\}", match => values.TryGetValue(match.Groups[1].Value, out var v) ? v ?? string.Empty : match.Value);
            // أقواس بقيت فارغة بعد غياب قيمتها (الدرجة/الإجراء مثلاً) تُحذف،
            // والفراغات المتكرّرة تُطوى إلى فراغ واحد.
            replaced = Regex.Replace(replaced, "\\(\\s*\\)", string.Empty);
            // A template "{student} ({degree})" with an empty degree becomes "X ()", then "X "
            // after the parentheses go, and "X" after the final trim.
            return Regex.Replace(replaced, "[ \\t]{2,}", " ").Trim();
        }

        /// <summary>
        /// إلى صيغة الأرقام العامة مع رمز الدولة: أرقام هندية مقبولة،
        /// فراغات/رموز تُحذف، وصفر بادئ يُستبدل برمز الدولة. null عند
        /// عدم وجود رقم.
        /// </summary>
        public static string? NormalizePhone(string? raw, string countryCode = "966")
        {
            // Blank input gives null, and SendAsync and SendTestAsync turn that into a NO_PHONE
            // failure.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            // Only digits are kept, so spaces, dashes, the plus sign and letters are dropped.
            // Arabic-Indic and extended Arabic-Indic digits are mapped to ASCII by their offset
            // from their own zero.
            StringBuilder digits = new StringBuilder(raw.Length);
            foreach (char ch in raw)
            {
                if (char.IsAsciiDigit(ch))
                {
                    digits.Append(ch);
                }
                else if (ch >= '٠' && ch <= '٩')
                {
                    digits.Append((char)('0' + (ch - '٠')));
                }
                else if (ch >= '۰' && ch <= '۹')
                {
                    digits.Append((char)('0' + (ch - '۰')));
                }
            }
            string number = digits.ToString();
            if (number.Length == 0)
            {
                return null;
            }
            string code = string.IsNullOrWhiteSpace(countryCode) ? "966" : countryCode.Trim();
            // An international "00" prefix is removed first. With the default code,
            // "00966501234567" becomes "966501234567", which then matches the code and is returned
            // unchanged.
            if (number.StartsWith("00", StringComparison.Ordinal))
            {
                number = number.Substring(2);
            }
            if (number.StartsWith(code, StringComparison.Ordinal))
            {
                return number;
            }
            // A single leading zero is swapped for the country code: "0501234567" becomes
            // "966501234567". A number with neither prefix gets the code put in front.
            if (number.StartsWith('0'))
            {
                return code + number.Substring(1);
            }
            return code + number;
        }

        // ------------------------------------------------------------
        // الإرسال والاختبار والرصيد
        // ------------------------------------------------------------

        /// <summary>
        /// يرسل رسالة إلى رقم: يحفظها أولاً في سجّل الرسائل ثم يتصل
        /// بالمزوّد ويحدّث حالتها. لا يرمي إلى الخارج — النتيجة في Result.
        /// force=true يتجاوز ساعات الإمساك وحدها، ولا يتجاوز إيقاف الإرسال.
        /// </summary>
        public async Task<Result<long>> SendAsync(
            string? phone,
            string body,
            int? studentId = null,
            long? violationId = null,
            string? templateCode = null,
            bool force = false,
            CancellationToken ct = default)
        {
            // The checks run in a fixed order: enabled, URL, phone, body, quiet hours. The first
            // one that fails decides the error code, and nothing is logged for these early
            // failures.
            SmsSettings settings = await GetSettingsAsync(ct);
            if (!settings.IsEnabled)
            {
                return Result<long>.Failure(
                    "إرسال الرسائل غير مفعّل. فعّله من شاشة إعدادات الرسائل.", "DISABLED");
            }
            if (string.IsNullOrWhiteSpace(settings.SendUrl))
            {
                return Result<long>.Failure("لم يُضبط رابط المزوّد.", "NO_URL");
            }
            string? number = NormalizePhone(phone, settings.CountryCode);
            if (number == null)
            {
                return Result<long>.Failure("لا يوجد رقم جوال صالح لهذا المستقبِل.", "NO_PHONE");
            }
            if (string.IsNullOrWhiteSpace(body))
            {
                return Result<long>.Failure("نصّ الرسالة فارغ.", "EMPTY");
            }
            // The quiet-hour check uses the local clock hour of the server. The force flag skips
            // only this check.
            if (!force && IsQuietHour(settings, DateTime.Now.Hour))
            {
                return Result<long>.Failure(
                    string.Format("الوقت ضمن ساعات الإمساك ({0}–{1}).",
                        settings.QuietFromHour,
                        settings.QuietToHour), "QUIET_HOURS");
            }
            // The message is saved as pending before the provider is called. The attempt is then
            // logged and has an id even if the call fails.
            SmsMessage message = new SmsMessage
            {
                StudentId = studentId,
                ViolationId = violationId,
                PhoneNumber = number,
                Body = body.Trim(),
                TemplateCode = templateCode,
                Status = SmsStatus.Pending
            };
            db.SmsMessages.Add(message);
            await db.SaveChangesAsync(ct);

            // The trimmed body that was stored is the exact text sent to the provider.
            Result<string> outcome = await CallProviderAsync(
                settings, number, message.Body, ct);
            message.Status = outcome.IsSuccess
                ? SmsStatus.Sent
                : SmsStatus.Failed;
            message.ProviderResponse = Truncate(outcome.IsSuccess ? outcome.Value : outcome.Error);
            message.SentAtUtc = outcome.IsSuccess ? DateTime.UtcNow : null;
            // The final status is saved with no cancellation token, so a cancelled caller still
            // leaves a sent or failed record rather than a pending one.
            await db.SaveChangesAsync(CancellationToken.None);
            return outcome.IsSuccess ? Result<long>.Success(message.Id) : Result<long>.Failure(outcome.Error, "SEND_FAILED");
        }

        /// <summary>
        /// إرسال تجريبي بالإعدادات الماثلة في النموذج (حتى قبل الحفظ)،
        /// وتُسجَّل المحاولة في السجل بالقالب «test». ردّ المزوّد بعد
        /// إخفاء بيانات الدخول يُعاد في Value أو Error.
        /// </summary>
        public async Task<Result<string>> SendTestAsync(
            SmsSettings draft, string? phone, CancellationToken ct = default)
        {
            // An explicit phone wins over the test number in the draft. The draft's country code
            // is used even if it has not been saved.
            string? number = NormalizePhone(phone ?? draft.TestNumber, draft.CountryCode);
            if (number == null)
            {
                return Result<string>.Failure("أدخل رقم جوال للتجربة.", "NO_PHONE");
            }
            // Unlike SendAsync, the test send ignores the enabled flag and the quiet hours. It
            // only needs a number and a URL.
            if (string.IsNullOrWhiteSpace(draft.SendUrl))
            {
                return Result<string>.Failure("أدخل رابط المزوّد أولاً.", "NO_URL");
            }
            string body = "رسالة تجريبية من " + (string.IsNullOrWhiteSpace(draft.SenderName) ? "رصد نور" : draft.SenderName) + " — الإعدادات تعمل.";
            Result<string> outcome = await CallProviderAsync(draft, number, body, ct);
            // The test attempt is logged after the call with the template code "test" and no
            // student. It is saved straight away with its final status.
            db.SmsMessages.Add(new SmsMessage
            {
                PhoneNumber = number,
                Body = body,
                TemplateCode = "test",
                Status = outcome.IsSuccess
                    ? SmsStatus.Sent
                    : SmsStatus.Failed,
                ProviderResponse = Truncate(outcome.IsSuccess ? outcome.Value : outcome.Error),
                SentAtUtc = outcome.IsSuccess ? DateTime.UtcNow : null
            });
            await db.SaveChangesAsync(ct);
            return outcome;
        }

        /// <summary>
        /// الاستعلام عن الرصيد بالإعدادات الماثلة. يُحفظ الرصيد الآخِر في
        /// الإعدادات ليبقى ظاهراً بعد الخروج من الشاشة.
        /// </summary>
        public async Task<Result<string>> CheckBalanceAsync(
            SmsSettings draft, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(draft.BalanceUrl))
            {
                return Result<string>.Failure("لم يُضبط رابط الرصيد لهذا المزوّد.", "NO_URL");
            }
            try
            {
                // The balance URL can use {user}, {pass} and {sender}. {to} and {msg} become empty
                // strings.
                string url = Fill(draft.BalanceUrl, draft, string.Empty, string.Empty, encode: true);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    ApplyHeaders(request, draft);
                    using (HttpResponseMessage response = await http.SendAsync(request, ct))
                    {
                        // The reply is masked before it is used either as the error detail or as
                        // the stored balance.
                        string text = Redact((await response.Content.ReadAsStringAsync()).Trim(), draft);
                        if (!response.IsSuccessStatusCode)
                        {
                            return Result<string>.Failure(string.Format("المزوّد ردّ بالحالة {0}: {1}", (int)response.StatusCode, Truncate(text)), "HTTP");
                        }
                        // The balance is written to the saved settings row and not to the draft.
                        // At most 100 characters are kept for display.
                        SmsSettings current = await GetSettingsAsync(ct);
                        current.LastBalance = Truncate(text, 100);
                        current.LastBalanceAtUtc = DateTime.UtcNow;
                        await db.SaveChangesAsync(ct);
                        return Result<string>.Success(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a timeout or a cancellation, becomes a BALANCE_FAILED
                // result with the credentials masked.
                return Result<string>.Failure(Safe(ex, draft), "BALANCE_FAILED");
            }
        }

        /// <summary>آخِر الرسائل للشاشة، الأحدث أولاً.</summary>
        public async Task<List<SmsLogRow>> GetLogAsync(
            int take = 200, CancellationToken ct = default)
        {
            // Ordering by id in descending order puts the newest rows first. The projection runs
            // in the database query, and the SmsLogRow records are built in memory afterwards.
            var rows = await db.SmsMessages.AsNoTracking().OrderByDescending(m => m.Id).Take(take).Select(m => new
            {
                m.Id,
                m.SentAtUtc,
                StudentName = m.Student != null ? m.Student.FullName : null,
                m.PhoneNumber,
                m.Body,
                m.Status,
                m.ProviderResponse,
                m.TemplateCode
            }).ToListAsync(ct);
            return rows.Select(r => new SmsLogRow(r.Id, r.SentAtUtc, r.StudentName, r.PhoneNumber, r.Body, r.Status, r.ProviderResponse, r.TemplateCode)).ToList();
        }

        // ------------------------------------------------------------
        // المحرّك
        // ------------------------------------------------------------

        /// <summary>
        /// يُرسل الطلب بقالب الإعدادات: استبدال الرموز المشفَّرة، ثم تفسير
        /// الحكم بحسب حالة الردّ وعلامة النجاح. يُعيد الردّ بعد إخفاء
        /// بيانات الدخول في Value عند النجاح والخطأ في Error.
        /// </summary>
        private async Task<Result<string>> CallProviderAsync(
            SmsSettings settings, string to, string body, CancellationToken ct)
        {
            try
            {
                // The URL is filled with URL-encoded values, so a message with spaces or Arabic
                // text becomes percent-escaped in the query.
                string url = Fill(settings.SendUrl!, settings, to, body, encode: true);
                using (HttpRequestMessage request = new HttpRequestMessage(settings.Method == SmsHttpMethod.Post ? HttpMethod.Post : HttpMethod.Get, url))
                {
                    ApplyHeaders(request, settings);
                    if (settings.Method == SmsHttpMethod.Post)
                    {
                        string template = settings.BodyTemplate ?? string.Empty;
                        // In JSON mode the values are escaped but not quoted, so the body template
                        // must put quotes around each placeholder, as in "text":"{msg}".
                        if (settings.BodyFormat == SmsBodyFormat.Json)
                        {
                            string json = Fill(template, settings, to, body, encode: false, json: true);
                            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        }
                        else
                        {
                            // The form body is URL-encoded, like the URL.
                            string formBody = Fill(template, settings, to, body, encode: true);
                            request.Content = new StringContent(formBody, Encoding.UTF8, "application/x-www-form-urlencoded");
                        }
                    }
                    using (HttpResponseMessage response = await http.SendAsync(request, ct))
                    {
                        // The raw reply is kept for the marker check, and the masked copy is what
                        // leaves this method.
                        string reply = (await response.Content.ReadAsStringAsync()).Trim();
                        string redactedReply = Redact(reply, settings);
                        if (!response.IsSuccessStatusCode)
                        {
                            return Result<string>.Failure(string.Format("المزوّد ردّ بالحالة {0}: {1}", (int)response.StatusCode, Truncate(redactedReply)), "HTTP");
                        }
                        // With no marker configured, any 2xx status counts as success. When a
                        // marker is set, it is searched for without regard to case.
                        if (!string.IsNullOrWhiteSpace(settings.SuccessMarker) && !reply.Contains(settings.SuccessMarker!, StringComparison.OrdinalIgnoreCase))
                        {
                            return Result<string>.Failure("ردّ المزوّد لا يحمل علامة النجاح المطلوبة: " + Truncate(redactedReply), "NO_MARKER");
                        }
                        return Result<string>.Success(redactedReply);
                    }
                }
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                return Result<string>.Failure("انتهت مهلة الاتصال بالمزوّد.", "TIMEOUT");
            }
            catch (Exception ex)
            {
                return Result<string>.Failure(Safe(ex, settings), "SEND_FAILED");
            }
        }

        /// <summary>
        /// Headers come as one "Name: value" per line. Only the credential and sender tokens are
        /// filled in, without encoding, so "Authorization: Bearer {pass}" gets the raw password.
        /// </summary>
        private static void ApplyHeaders(HttpRequestMessage request, SmsSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.Headers))
            {
                return;
            }
            // Splitting on the newline leaves a carriage return on Windows line endings, and the
            // Trim calls below remove it.
            foreach (string line in settings.Headers.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                // A line with no colon, or one that starts with a colon, has no header name and is
                // skipped.
                if (colon <= 0)
                {
                    continue;
                }
                string name = line.Substring(0, colon).Trim();
                string value = Fill(line.Substring(colon + 1).Trim(), settings, string.Empty, string.Empty, encode: false);
                // A header whose value is empty after filling is left out, for example when a
                // token refers to an empty credential.
                if (name.Length != 0 && value.Length != 0)
                {
                    // The headers are added without validation, so the names and values the
                    // gateway needs are sent as typed.
                    request.Headers.TryAddWithoutValidation(name, value);
                }
            }
        }

        /// <summary>
        /// Only the five gateway tokens are matched, and the match is case-sensitive. Any other
        /// brace text, and the Render tokens, pass through unchanged.
        /// </summary>
        private static string Fill(
            string template,
            SmsSettings settings,
            string to,
            string message,
            bool encode,
            bool json = false)
        {
            return Regex.Replace(template, "\\{(user|pass|sender|to|msg)\\}", delegate (Match match)
            {
                string value;
                switch (match.Groups[1].Value)
                {
                    case "user":
                        value = settings.Username;
                        break;
                    case "pass":
                        value = settings.Password;
                        break;
                    case "sender":
                        value = settings.SenderName;
                        break;
                    case "to":
                        value = to;
                        break;
                    case "msg":
                        value = message;
                        break;
                    default:
                        value = match.Value;
                        break;
                }
                // A null credential or sender becomes an empty string before it is escaped.
                string safeValue = value ?? string.Empty;
                // JSON escaping takes priority over the encode flag. The send path passes encode
                // false together with json true.
                if (json)
                {
                    return JsonEscape(safeValue);
                }
                return encode ? Uri.EscapeDataString(safeValue) : safeValue;
            });
        }

        /// <summary>تهريب JSON يشمل أحرف التحكم.</summary>
        private static string JsonEscape(string value)
        {
            // The eight extra characters leave room for a few escapes before the builder has to
            // grow.
            StringBuilder sb = new StringBuilder(value.Length + 8);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"':
                        {
                            sb.Append("\\\"");
                            continue;
                        }
                    case '\\':
                        {
                            sb.Append("\\\\");
                            continue;
                        }
                    case '\n':
                        {
                            sb.Append("\\n");
                            continue;
                        }
                    case '\r':
                        {
                            sb.Append("\\r");
                            continue;
                        }
                    case '\t':
                        {
                            sb.Append("\\t");
                            continue;
                        }
                    case '\v':
                    case '\f':
                        {
                            break;
                        }
                    default:
                        {
                            // Any other control character below a space is written as a four-digit
                            // hex escape, and every other character is copied as it is.
                            if (ch < ' ')
                            {
                                sb.Append("\\u").Append(((int)ch).ToString("x4"));
                            }
                            else
                            {
                                sb.Append(ch);
                            }
                            continue;
                        }
                }
                sb.Append("\\u").Append(((int)ch).ToString("x4"));
            }
            return sb.ToString();
        }

        internal static bool IsQuietHour(SmsSettings settings, int hour)
        {
            // Equal hours mean there is no quiet window at all.
            if (settings.QuietFromHour == settings.QuietToHour)
            {
                return false;
            }
            // نافذة عادية أو تعبر منتصف الليل
            return settings.QuietFromHour < settings.QuietToHour
                ? (hour >= settings.QuietFromHour && hour < settings.QuietToHour)
                : (hour >= settings.QuietFromHour || hour < settings.QuietToHour);
        }

        /// <summary>
        /// Every {word} token is replaced with a plain letter, so only the URL's fixed scheme and
        /// host decide whether validation passes.
        /// </summary>
        private static string RemovePlaceholders(string url) => Regex.Replace(url, @"\{\w+\}", "x");

        /// <summary>
        /// Null passes through. With the default limit, a 1200-character reply keeps its first 900
        /// characters plus an ellipsis, while a reply of exactly 900 characters is left unchanged.
        /// </summary>
        private static string? Truncate(string? value, int limit = ResponseLimit)
            => value is not null && value.Length > limit ? value[..limit] + "…" : value;

        private static string Safe(Exception ex, SmsSettings settings)
            => Redact(ex.Message, settings);

        /// <summary>
        /// Each non-blank password and username is masked in its raw, URL-escaped and JSON-escaped
        /// forms. Duplicates are removed and the longest form is replaced first, so a longer
        /// escaped form is masked whole before a shorter form inside it could break it apart.
        /// </summary>
        private static string Redact(string text, SmsSettings settings)
        {
            foreach (string secret in new[] { settings.Password, settings.Username }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .SelectMany(value => new[] { value, Uri.EscapeDataString(value), JsonEscape(value) })
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(value => value.Length))
            {
                text = text.Replace(secret, "***", StringComparison.Ordinal);
            }
            return text;
        }
    }
}
