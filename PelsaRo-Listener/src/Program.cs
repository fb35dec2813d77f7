/*
 * Reads one length-prefixed JSON message from standard input, takes its url and writes that url as
 * one line to a named pipe served by another local process. Logging is set up first, and any
 * failure in reading, parsing or piping is caught in Main and written to the log file.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

using Utilities;
using Log = Utilities.Log;

internal class Program
{
    private static void Main(string[] args)
    {
        //Log listener starting
        InitialiseLogging();
        Log.Write(LogLevel.Information, $"Starting : {DateTime.Now}");

        try
        {
            using (var input = Console.OpenStandardInput())
            {
                // Read the 4-byte length prefix
                var lengthBytes = new byte[4];
                // ReadAtLeast with throwOnEndOfStream false returns a short count when input ends
                // early, so this comparison is what rejects a truncated prefix.
                if (input.ReadAtLeast(lengthBytes, 4, throwOnEndOfStream: false) != 4)
                    throw new Exception("Failed to read length prefix.");

                // Decode the length
                int messageLength = BitConverter.ToInt32(lengthBytes, 0);

                // Read the message body
                var messageBytes = new byte[messageLength];
                // BitConverter uses the machine byte order, so on a little-endian host the prefix
                // bytes 05 00 00 00 give a length of 5. A negative length fails when the array is
                // allocated and is logged by the catch.
                if (input.ReadAtLeast(messageBytes, messageLength, throwOnEndOfStream: false) != messageLength)
                    throw new Exception("Failed to read message.");

                // Decode the JSON message
                var message = Encoding.UTF8.GetString(messageBytes);
                Log.Write(LogLevel.Information, "Received input: " + message);

                // Handle the message (e.g., deserialize it into an object)
                var parsedMessage = JsonSerializer.Deserialize<Message>(message);
                Log.Write(LogLevel.Information, "Received URL: " + parsedMessage.url);

                // pipe url to winform app
                SendMessageToWinFormsApp(parsedMessage.url);
            }

        }
        catch (Exception ex)
        {
            Log.Write(LogLevel.Error, "Error : " + ex.ToString());

        }


    }

    public static void InitialiseLogging()
    {
        // Removing the handler before adding it keeps it attached once even if this method runs
        // again.
        Log.OnLogException -= Log_OnLogException;
        Log.OnLogException += Log_OnLogException;

        Log.Logger = LoggerFactory.Create(builder =>
        {
            builder.ClearProviders();
            // This filter overrides Serilog's Verbose level, so Trace is off and Log.Write never
            // appends caller details.
            builder.SetMinimumLevel(LogLevel.Information);

            // Files roll over at about 5 MB, ten are kept, and shared mode lets several processes
            // write to them.
            builder.AddSerilog(new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaRo", "Logs", "PelsaRo-Listener-LogFile_" + Environment.MachineName + ".txt"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 5000000,
                    rollOnFileSizeLimit: true,
                    shared: true,
                    retainedFileCountLimit: 10)
                .CreateLogger());

        }).CreateLogger("PelsaRoListener");
    }


    public static void Log_OnLogException(object? sender, EventArgs e)
    {
        // Only Log.Write raises this event, and it always passes a LogEventArgs, so the cast
        // holds.
        Console.WriteLine("Failed to log an error." + "\r\r" + "Error Message:" + ((Log.LogEventArgs)e).Exception.Message + "\r\r" + "This is not expected, please raise a support ticket at helpdesk.example or support@helpdesk.example");
        System.Windows.Forms.MessageBox.Show("Failed to log an error." + "\r\r" + "Error Message:" + ((Log.LogEventArgs)e).Exception.Message + "\r\r" + "This is not expected, please raise a support ticket at helpdesk.example or support@helpdesk.example");
    }



    static void SendMessageToWinFormsApp(string url)
    {
        // Connect has no timeout, so this blocks until the receiving process listens on the local
        // pipe.
        using (var pipeClient = new NamedPipeClientStream(".", "UrlPipe", PipeDirection.Out))
        {
            pipeClient.Connect(); // This waits until the WinForms pipe is ready

            using (var writer = new StreamWriter(pipeClient))
            {
                writer.WriteLine(url);
            }
        }
    }
}
