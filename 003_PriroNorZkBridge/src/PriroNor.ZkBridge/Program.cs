/*
 * Runs a single-client named-pipe bridge. Each line from the client is one JSON request, and each
 * reply is written back as one JSON line. Main reads the --pipe, --idle and --check options and
 * refuses to run as a 64-bit process on Windows. It then waits up to 30 seconds for a client and
 * loops until the client disconnects, the idle timer fires, Ctrl+C is pressed or a Shutdown
 * command is answered. Handle turns a raw line into a ZkResponse and runs Execute on a pool
 * thread. Execute opens a fresh ZkDevice for each request and disposes it afterwards.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroNor.Zk.Contracts;
using PriroNor.ZkBridge;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        // If --pipe is absent, or is the last argument with no value after it, the name is
        // "PriroNor.ZkBridge".
        var pipeName = Arg(args, "--pipe") ?? "PriroNor.ZkBridge";
        // If --idle is missing or not an integer, the bridge uses 300 seconds. The value is used
        // only as the timeout for each read.
        var idleSeconds = int.TryParse(Arg(args, "--idle"), out var i) ? i : 300;

        // وضع التشخيص: يطبع ما يجده ثم يخرج دون فتح أنبوب — للتحقق قبل تشغيل الخدمات.
        if (args.Contains("--check", StringComparer.OrdinalIgnoreCase))
        {
            // Check mode exits with 0 when the device type resolves and 2 when it does not.
            Console.WriteLine(ZkDevice.IsDriverInstalled ? "driver: installed" : "driver: missing");
            Console.WriteLine($"process: {(Environment.Is64BitProcess ? 64 : 32)}-bit");
            return ZkDevice.IsDriverInstalled ? 0 : 2;
        }

        Log($"بدأ الجسر. الأنبوب: {pipeName}. العملية: {(Environment.Is64BitProcess ? 64 : 32)}-بت.");

        // Exit code 3 marks the wrong bitness. Off Windows this check does not apply.
        if (OperatingSystem.IsWindows() && Environment.Is64BitProcess)
        {
            // مكتبة zkemkeeper تتطلب عملية 32-بت.
            Log("خطأ: الجسر يعمل 64-بت. مكتبة zkemkeeper تتطلب عملية 32-بت.");
            return 3;
        }

        // Request property names match regardless of case. Null properties are left out of
        // responses, so unused fields such as Records or Users do not appear.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so Ctrl+C unwinds through cancellation and the
        // final log instead of killing the bridge mid-call.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        try
        {
            // With maxNumberOfServerInstances set to 1, only one client is served. When that
            // client leaves, Main returns instead of accepting another.
            await using var server = new NamedPipeServerStream(
                pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            Log("بانتظار اتصال التطبيق…");
            // If no client connects within 30 seconds, the linked token cancels the wait. The
            // OperationCanceledException handler below then logs and returns 0.
            using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, connectTimeout.Token);
            await server.WaitForConnectionAsync(linked.Token);
            Log("اتصل التطبيق.");

            using var reader = new StreamReader(server, Encoding.UTF8, leaveOpen: true);
            // No BOM is written, so the first response line starts directly with JSON. AutoFlush
            // sends each response as soon as WriteLineAsync completes.
            await using var writer = new StreamWriter(server, new UTF8Encoding(false), leaveOpen: true)
            {
                AutoFlush = true,
            };

            while (server.IsConnected && !cts.IsCancellationRequested)
            {
                // A new idle timer is created for every line. idleSeconds is therefore the longest
                // allowed gap between requests, not a limit on the whole session.
                using var idleTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(idleSeconds));
                using var readToken = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, idleTimeout.Token);

                string? line;
                try
                {
                    line = await reader.ReadLineAsync(readToken.Token);
                }
                catch (OperationCanceledException)
                {
                    // توقف التطبيق عن الإرسال فترة طويلة: يُغلق الجسر.
                    Log("انتهت مهلة الخمول — يُغلق الجسر.");
                    break;
                }

                // ReadLineAsync returns null at end of stream, which means the client closed its
                // end.
                if (line is null)
                {
                    break; // التطبيق أغلق الاتصال.
                }

                // الرسائل المفرطة الحجم تُتجاهل دون تحليل.
                if (line.Length > ZkProtocol.MaxMessageBytes)
                {
                    // An oversized line gets no response at all, so a client waiting for a reply
                    // to it will not receive one.
                    continue;
                }

                // Handle gets cts.Token rather than readToken, so the idle timer cannot cancel a
                // long device fetch that is already running.
                var response = await Handle(line, jsonOptions, cts.Token);
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, jsonOptions));

                // Execute marks Shutdown only through this error code. The response is written
                // before the loop ends, so the client gets its acknowledgement before the pipe
                // closes.
                if (response.ErrorCode == "SHUTDOWN")
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // This is reached on the 30-second connect timeout or on Ctrl+C, and both end with
            // exit code 0.
            Log("أُلغي التشغيل.");
        }
        catch (Exception ex)
        {
            Log($"خطأ غير متوقّع: {ex}");
            return 1;
        }

        Log("انتهى الجسر.");
        return 0;
    }

    /// <summary>
    /// Handle never lets request problems escape. Bad JSON, a null request, a version mismatch,
    /// cancellation and device exceptions each become a Fail response with its own error code.
    /// </summary>
    internal static async Task<ZkResponse> Handle(string line, JsonSerializerOptions options, CancellationToken ct)
    {
        ZkRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<ZkRequest>(line, options);
        }
        catch (JsonException ex)
        {
            // The request could not be read, so its Id is unknown and the response carries an
            // empty Id.
            return ZkResponse.Fail("", "رسالة غير صالحة: " + ex.Message, "BAD_REQUEST");
        }

        if (request is null)
        {
            return ZkResponse.Fail("", "رسالة فارغة.", "BAD_REQUEST");
        }

        if (request.Version != ZkProtocol.Version)
        {
            return ZkResponse.Fail(request.Id,
                $"إصدار البروتوكول غير متوافق (الجسر 1، الطلب {request.Version}).",
                "VERSION_MISMATCH");
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Task.Run keeps the blocking COM calls off the pipe loop. ElapsedMilliseconds is set
            // on any response Execute returns, including its own Fail responses, but not on the
            // exception paths below.
            ZkResponse response = await Task.Run(() => Execute(request, ct), ct);
            response.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            return response;
        }
        catch (OperationCanceledException)
        {
            return ZkResponse.Fail(request.Id, "أُلغيت العملية.", "CANCELLED");
        }
        catch (Exception ex)
        {
            Log($"فشل الأمر {request.Command}: {ex.Message}");
            // Exceptions from Connect or from device reads, such as a refused connection, reach
            // the client as DEVICE_ERROR with the exception message.
            return ZkResponse.Fail(request.Id, ex.Message, "DEVICE_ERROR");
        }
    }

    internal static ZkResponse Execute(ZkRequest request, CancellationToken ct)
    {
        // Ping and Shutdown are answered without creating a device object, so they work even when
        // no device details are sent.
        if (request.Command == ZkCommand.Ping)
        {
            var pingResponse = ZkResponse.Ok(request.Id);
            pingResponse.Message = ZkDevice.IsDriverInstalled
                ? "الجسر يعمل ومكتبة الجهاز مثبّتة."
                : "الجسر يعمل لكن مكتبة zkemkeeper غير مثبّتة.";
            return pingResponse;
        }

        if (request.Command == ZkCommand.Shutdown)
        {
            var shutdown = ZkResponse.Ok(request.Id);
            shutdown.ErrorCode = "SHUTDOWN";
            return shutdown;
        }

        if (request.Device is null)
        {
            return ZkResponse.Fail(request.Id, "لم تُحدَّد بيانات الجهاز.", "NO_DEVICE");
        }

        // A new device is created for each request. The using statement makes Dispose disconnect
        // and re-enable the device even when a read throws.
        using var device = new ZkDevice();
        device.Connect(request.Device);

        var response = ZkResponse.Ok(request.Id);
        switch (request.Command)
        {
            case ZkCommand.TestConnection:
                response.DeviceStatus = device.ReadStatus();
                response.Message = "تم الاتصال بالجهاز بنجاح.";
                break;

            case ZkCommand.FetchAttendance:
                response.DeviceStatus = device.ReadStatus();
                response.Records = device.ReadAttendance(request.Since, ct);
                response.Message = $"سُحب {response.Records.Count} سجلاً.";
                // The device log is cleared only when at least one record came back, so a fetch
                // that returns zero records never clears it.
                if (request.ClearAfterFetch && response.Records.Count > 0)
                {
                    device.ClearAttendance();
                    response.Message += " وحُذفت السجلات من ذاكرة الجهاز.";
                }
                break;

            case ZkCommand.FetchUsers:
                response.Users = device.ReadUsers(ct);
                response.Message = $"قُرئ {response.Users.Count} مستخدماً.";
                break;

            case ZkCommand.SyncClock:
                device.SyncClock();
                response.DeviceStatus = device.ReadStatus();
                response.Message = "ضُبطت ساعة الجهاز على وقت الحاسب.";
                break;

            default:
                // An unknown command still passes through Connect first. The using statement
                // disposes the device before the Fail response is returned.
                return ZkResponse.Fail(request.Id, "أمر غير معروف.", "UNKNOWN_COMMAND");
        }

        return response;
    }

    internal static string? Arg(string[] args, string name)
    {
        // Only the first name that matches, ignoring case, counts. For example, ["--PIPE","x"]
        // gives "x", while ["--pipe"] gives null because nothing follows it.
        var index = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    internal static void Log(string message)
    {
        // Timestamps use the local clock, not UTC.
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
    }
}
