using System.ClientModel;
using System.ClientModel.Primitives;
using System.Net;
using Azure.Identity;
using AlvaVio.Ai;

namespace AlvaVio.Shared.Ai;

// Distinguishes Entra authentication/authorization failures from other errors, and turns them into
// actionable messages. A 401 whose provider text reports 'PermissionDenied' is an authorization/RBAC
// failure, so the provider's error text is checked as well as the status code.
internal static class AiAuthErrorClassifier
{
    public const string AuthRequiredMessage = "Your Azure sign-in is missing or has expired. Sign in again.";

    public const string ForbiddenMessage =
        "You are signed in, but your Azure account is not allowed to use this Foundry resource. Ask your " +
        "Azure administrator to assign the 'Azure AI User' (or 'Cognitive Services User') role on the Foundry " +
        "resource or project. Role changes can take a few minutes to apply; then sign out and sign in again.";

    // Maps a Microsoft Entra STS error number carried in a sign-in failure to an actionable hint for
    // the user. Matched only when no digit follows, so a longer code is not mistaken for a shorter one.
    private static readonly (string Code, string Message)[] s_entraErrors =
    [
        ("AADSTS7000215", "The client secret is not valid. Check the Client Secret in the connection settings (use the secret value, not the secret ID)."),
        ("AADSTS7000222", "The client secret has expired. Create a new secret for the app registration and update the connection settings."),
        ("AADSTS700016",  "The application (Client Id) was not found in this tenant. Check the Client Id and Tenant Id in the connection settings."),
        ("AADSTS700027",  "The certificate is not registered for this application, or the registered key has expired. Upload the current certificate to the app registration or check the Certificate Thumbprint."),
        ("AADSTS50020",   "This account does not belong to the configured tenant. Sign in with an account from that tenant, or check the Tenant Id."),
        ("AADSTS65001",   "The application has not been granted consent in this tenant. Ask your Azure administrator to grant consent."),
        ("AADSTS53003",   "Access was blocked by a Conditional Access policy. Contact your Azure administrator."),
    ];

    public static AiAuthErrorKind Classify(Exception exception)
    {
        var match = Find(exception, e => ClassifySingle(e) != AiAuthErrorKind.None);
        // The chain is searched twice so the first classifiable exception, outer before inner,
        // decides the kind.
        return match is null ? AiAuthErrorKind.None : ClassifySingle(match);
    }

    // Returns a ready-to-display message for an auth/authz failure, or null when it is neither.
    // 401 is reported either as expired sign-in or, when a sign-in was rejected, with the Entra hint.
    public static string? GetUserMessage(Exception exception)
    {
        var kind = Classify(exception);
        if (kind == AiAuthErrorKind.None)
        {
            return null;
        }

        // A typed auth exception already carries the right text.
        var typed = Find(exception, e => e is AiAuthRequiredException or AiForbiddenException);
        // Any typed auth exception in the chain wins, even if the first classified exception is of
        // another kind.
        if (typed is not null)
        {
            return typed.Message;
        }

        var detail = GetProviderDetail(exception);
        var headline = kind == AiAuthErrorKind.Forbidden
            ? ForbiddenMessage
            : GetEntraMessage(detail) ?? AuthRequiredMessage;

        // Provider detail is appended after a blank line only when it has visible text.
        return string.IsNullOrWhiteSpace(detail) ? headline : headline + "\n\nDetails: " + detail;
    }

    // True when the text reports an RBAC data-action refusal.
    public static bool IsPermissionDenied(string? text)
        => text is not null &&
           (text.Contains("PermissionDenied", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("lacks the required data action", StringComparison.OrdinalIgnoreCase));

    public static string? GetEntraMessage(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // Codes are tried in table order and the first match wins.
        foreach (var (code, message) in s_entraErrors)
        {
            var index = text.IndexOf(code, StringComparison.Ordinal);
            // The code must end the text or be followed by a non-digit, so "AADSTS700016" does not
            // match inside "AADSTS7000161".
            if (index >= 0 && (index + code.Length == text.Length || !char.IsDigit(text[index + code.Length])))
            {
                return message;
            }
        }

        return null;
    }

    private static AiAuthErrorKind ClassifySingle(Exception exception)
        => exception switch
        {
            AiAuthRequiredException or AuthenticationFailedException => AiAuthErrorKind.AuthRequired,
            AiForbiddenException => AiAuthErrorKind.Forbidden,
            ClientResultException clientResult => FromStatus(clientResult.Status, clientResult.Message + " " + TryReadContent(clientResult)),
            HttpRequestException { StatusCode: { } status } => FromStatus((int)status, exception.Message),
            _ => AiAuthErrorKind.None,
        };

    private static AiAuthErrorKind FromStatus(int status, string? text) => status switch
    {
        (int)HttpStatusCode.Unauthorized => IsPermissionDenied(text) ? AiAuthErrorKind.Forbidden : AiAuthErrorKind.AuthRequired,
        (int)HttpStatusCode.Forbidden => AiAuthErrorKind.Forbidden,
        _ => AiAuthErrorKind.None,
    };

    internal static string? GetProviderDetail(Exception exception)
    {
        // Prefer the auth failure found in the chain, which carries the provider text.
        var failure = Find(exception, e => ClassifySingle(e) != AiAuthErrorKind.None) ?? exception;
        // For a ClientResultException the response body is preferred, falling back to the message
        // when no content can be read.
        var raw = failure is ClientResultException clientResult ? TryReadContent(clientResult) ?? failure.Message : failure.Message;
        var details = ReadErrorMessage(raw) ?? failure.Message;

        // Strip the trace id appended to the message, it is noise for the user.
        var index = details.IndexOf("Trace ID:", StringComparison.Ordinal);
        // Index 0 is not cut, so a message that starts with the trace id is kept whole rather than
        // emptied.
        return (index > 0 ? details[..index] : details).Trim();
    }

    // Extracts error.message from a '{ "error": { "code": ..., "message": "..." } }' body.
    private static string? ReadErrorMessage(string? text)
    {
        // Text before the first brace is skipped so bodies prefixed with status text still parse.
        var start = text?.IndexOf('{') ?? -1;
        if (start < 0)
        {
            return null;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(text![start..]);
            return document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == System.Text.Json.JsonValueKind.Object
                && error.TryGetProperty("message", out var message)
                && message.ValueKind == System.Text.Json.JsonValueKind.String
                ? message.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON yields null so the caller falls back to the exception message.
            return null;
        }
    }

    // Reading the raw response content can throw InvalidOperationException; no content is returned then.
    internal static string? TryReadContent(ClientResultException exception)
    {
        try
        {
            return exception.GetRawResponse()?.Content?.ToString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static Exception? Find(Exception exception, Func<Exception, bool> predicate)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (predicate(current))
            {
                return current;
            }

            // Aggregate inner exceptions are searched depth-first before moving to the aggregate's
            // own InnerException.
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    Exception? match = Find(inner, predicate);
                    if (match is not null)
                    {
                        return match;
                    }
                }
            }
        }

        return null;
    }
}
