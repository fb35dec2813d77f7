/*
 * Implements the OidcClient browser step for a desktop login. InvokeAsync starts a loopback HTTP
 * listener on Port (53508 unless one is given) and an optional path. It then opens the start URL
 * in the system browser and waits for the callback. Callback text becomes a Success result, while
 * an empty response, a cancellation or any other exception is returned as a failed BrowserResult
 * instead of being thrown.
 */
using Duende.IdentityModel.OidcClient.Browser;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRo.Desktop
{
public sealed class SystemBrowser : IBrowser
{
	private readonly string _path;

	public int Port { get; }

	public SystemBrowser(int? port = null, string? path = null)
	{
		_path = path;
		Port = port ?? 53508;
	}

	public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
	{
		// The listener is set up before the browser opens, and the using block disposes it on
		// every return path.
		using (var listener = new LoopbackHttpListener(Port, _path))
		{
			OpenBrowser(options.StartUrl);
			try
			{
				var result = await listener.WaitForCallbackAsync(0, cancellationToken).ConfigureAwait(false);
				if (String.IsNullOrWhiteSpace(result))
				{
					return new BrowserResult
					{
						ResultType = BrowserResultType.UnknownError,
						Error = "Empty response."
					};
				}

				return new BrowserResult
				{
					Response = result,
					ResultType = BrowserResultType.Success
				};
			}
			catch (TaskCanceledException ex)
			{
				// Cancellation through the token is reported as Timeout, with the exception
				// message as the error.
				return new BrowserResult
				{
					ResultType = BrowserResultType.Timeout,
					Error = ex.Message
				};
			}
			catch (Exception ex)
			{
				return new BrowserResult
				{
					ResultType = BrowserResultType.UnknownError,
					Error = ex.Message
				};
			}
		}
	}

	public static void OpenBrowser(string url)
	{
		try
		{
			// UseShellExecute hands the URL to the shell's default handler rather than starting it
			// as a program.
			Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = url,
				UseShellExecute = true,
			});
		}
		catch (System.ComponentModel.Win32Exception) when (!OperatingSystem.IsWindows())
		{
			// Mono can't hand a URL (or a file, such as the updater package) to the shell; xdg-open
			// gives it to the desktop's opener.
			Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
		}
	}
}
}
