using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Exits with code 2 before touching any audio device when the OS build is older than
        // 19041.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            Console.Error.WriteLine("O áudio nativo requer Windows 10 versão 2004 (build 19041) ou mais recente.");
            return 2;
        }
        // The first argument must parse as an unsigned integer; a missing, negative or non-numeric
        // value prints usage and exits with code 2.
        if (args.Length < 1 || !uint.TryParse(args[0], out var rennotecProcessId))
        {
            Console.Error.WriteLine("Uso: rennotec-audio-capture.exe <rennotec-process-id> [screen|window] [target-process-id]");
            return 2;
        }

        using var cancellation = new CancellationTokenSource();
        // Setting Cancel to true keeps Ctrl+C from killing the process at once, so the token is
        // cancelled instead and Main can still return 0.
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        // Any line on stdin, or stdin reaching its end, also cancels the capture, so a parent
        // process can stop it by writing a line or closing the pipe.
        _ = Task.Run(() =>
        {
            Console.ReadLine();
            cancellation.Cancel();
        });

        try
        {
            // The endpoint lookup only logs diagnostics; any failure here is reported and capture
            // still goes ahead.
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                Console.Error.WriteLine($"ENDPOINT id={device.ID} name={device.FriendlyName} state={device.State}");
            }
            catch (Exception endpointException)
            {
                Console.Error.WriteLine("ENDPOINT_ERROR " + endpointException.Message);
            }
            // Stdout carries only raw audio bytes, which is why every message goes to stderr.
            await using var output = Console.OpenStandardOutput();
            var kind = args.Length > 1 ? args[1] : "screen";
            // A missing, unparsable or "0" third argument all give 0, which counts as no target.
            var parsedTargetProcessId = uint.TryParse(args.Length > 2 ? args[2] : null, out var targetProcessId) ? targetProcessId : 0;
            var hasTargetProcess = parsedTargetProcessId != 0;
            if (kind == "window" && !hasTargetProcess)
            {
                Console.Error.WriteLine("Não foi possível identificar o processo de áudio da janela selecionada.");
                return 3;
            }
            // For "window 1234" only process 1234's tree is captured; for any other kind,
            // everything except the first argument's process tree is captured.
            var routeProcessId = kind == "window" && hasTargetProcess ? parsedTargetProcessId : rennotecProcessId;
            var mode = kind == "window" && hasTargetProcess ? ProcessLoopbackMode.IncludeTargetProcessTree : ProcessLoopbackMode.ExcludeTargetProcessTree;
            Console.Error.WriteLine($"AUDIO_ROUTE kind={kind} target={routeProcessId} mode={mode}");
            await Capture(routeProcessId, mode, output, cancellation.Token);
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches here as the exception thrown by the infinite delay in Capture.
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.ToString());
            return 1;
        }
    }

    internal static async Task Capture(uint processId, ProcessLoopbackMode mode, Stream output, CancellationToken cancellation)
    {
        // Samples arrive as 32-bit float, 48000 Hz, 2 channels, the format announced in the READY
        // line.
        await using var recorder = await new WasapiRecorderBuilder()
            .WithProcessLoopback(processId, mode)
            .WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2))
            .WithBufferLength(20)
            .BuildAsync();
        var outputLock = new object();
        recorder.DataAvailable += (ReadOnlySpan<byte> buffer, AudioClientBufferFlags _, long _, long _) =>
        {
            // The lock keeps writes to the shared stream from interleaving if callbacks overlap.
            lock (outputLock)
            {
                output.Write(buffer);
            }
        };

        recorder.StartRecording();
        Console.Error.WriteLine($"READY float32 48000 2 mode={mode} pid={processId}");
        // Blocks until the token is cancelled, then throws OperationCanceledException up to Main.
        await Task.Delay(Timeout.Infinite, cancellation);
        recorder.StopRecording();
    }
}
