using System.Net;
using System.Text;

namespace JalraFen.Desktop.Core.Auth;

/// <summary>
/// Serveur temporaire sur l'adresse de rebouclage : reçoit le rappel du navigateur sur
/// <see cref="DesktopOptions.RedirectUri"/> et lui répond par une courte page.
/// </summary>
public sealed class LoopbackAuthorizationReceiver : IAuthorizationReceiver
{
    private static readonly byte[] Page = Encoding.UTF8.GetBytes(
        "<!DOCTYPE html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>JalraFen</title></head>"
        + "<body><p>Connexion terminée. Vous pouvez fermer cette fenêtre et revenir à JalraFen.</p></body></html>");

    public Task<Uri> ReceiveAsync(Uri redirectUri, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(redirectUri);
        var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri.GetLeftPart(UriPartial.Authority) + "/");
        // Started before returning, so the browser opened next always finds the listener.
        listener.Start();
        return WaitAsync(listener, redirectUri.AbsolutePath, cancellationToken);
    }

    private static async Task<Uri> WaitAsync(HttpListener listener, string path, CancellationToken cancellationToken)
    {
        // Closed at once on cancel, so a new attempt can listen on the same port right away.
        using var stop = cancellationToken.Register(listener.Close);
        try
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                var url = context.Request.Url!;
                // Other requests of the browser (favicon…) are answered 404 and the wait goes on.
                var found = url.AbsolutePath == path;
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    await context.Response.OutputStream.WriteAsync(Page, cancellationToken);
                }
                context.Response.Close();
                if (found)
                {
                    return url;
                }
            }
        }
        finally
        {
            listener.Close();
        }
    }
}
