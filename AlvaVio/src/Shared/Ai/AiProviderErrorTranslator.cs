/*
 * Maps exceptions from AI providers to fixed, readable messages, appending the provider's own
 * error detail when there is any. GetUserMessage walks the exception chain and asks Describe about
 * each level. Describe dispatches on type: AWS service errors by error code, ClientResultException
 * and HttpRequestException by HTTP status, and timeouts. A null result tells the caller that no
 * provider error was recognized.
 */
namespace AlvaVio.Shared.Ai;

using Amazon.Runtime;
using System.ClientModel;
using System.Net;
using System.Net.Http;

/// <summary>
/// Turns provider error answers (HTTP status, error code, embedded JSON error
/// payload) into readable messages.
/// </summary>
internal static class AiProviderErrorTranslator
{
    private const string RateLimitMessage =
        "The model's rate limit or quota was reached. Wait a moment and try again, or ask your administrator to raise the quota.";

    private const string TemporaryMessage = "The AI service had a temporary problem. Try again in a moment.";

    private const string TimeoutMessage = "The AI service did not respond in time. Try again.";

    private const string TooLongMessage = "The conversation is too long for this model. Start a new conversation.";

    /// <summary>
    /// Returns a friendly message for a provider error, or <c>null</c> when the
    /// exception is no provider error (argument, configuration or disposal problems).
    /// </summary>
    public static string GetUserMessage(Exception exception)
    {
        // The walk goes from the outer exception inward. At each level Describe runs before the
        // type check, so an InvalidOperationException wrapping an HttpRequestException stops the
        // walk and gives null.
        for (var current = exception; current != null; current = current.InnerException)
        {
            var message = Describe(current);
            if (message != null)
            {
                // Keep the provider's own words next to the friendly summary.
                var detail = AiAuthErrorClassifier.GetProviderDetail(current);
                // The detail follows a blank line, as "message\n\nDetails: detail".
                return string.IsNullOrWhiteSpace(detail) ? message : message + "\n\nDetails: " + detail;
            }

            // An argument, configuration or disposal error at this level ends the search without
            // looking at inner exceptions.
            if (current is InvalidOperationException or ArgumentException or NotSupportedException)
            {
                return null;
            }
        }

        return null;
    }

    private static string Describe(Exception exception)
    {
        switch (exception)
        {
            case AmazonServiceException awsException:
                return DescribeAws(awsException);

            case ClientResultException resultException:
                // The keyword checks in DescribeStatus see the exception message and the response
                // content joined together.
                return DescribeStatus(resultException.Status, resultException.Message + " " + AiAuthErrorClassifier.TryReadContent(resultException));

            case HttpRequestException httpException:
                // A missing status code means no HTTP response arrived, so the message points at
                // endpoint or network settings.
                return httpException.StatusCode.HasValue
                    ? DescribeStatus((int)httpException.StatusCode.Value, httpException.Message)
                    : "Could not reach the AI service. Check the endpoint (or AWS region) in the connection settings and your network or proxy settings.";

            // Only cancellations caused by a TimeoutException count here. Any other cancellation
            // returns null, and the walk moves on to the inner exception.
            case TaskCanceledException when exception.InnerException is TimeoutException:
                return TimeoutMessage;

            default:
                return null;
        }
    }

    private static string DescribeStatus(int status, string text)
    {
        // Any status of 500 or above, such as 503, gives the temporary-problem message before the
        // switch runs.
        if (status >= 500)
        {
            return TemporaryMessage;
        }

        switch (status)
        {
            // The content filter keywords are checked before the context length ones. A 400 that
            // matches neither list falls to the default and gives null.
            case 400 when Contains(text, "content_filter", "ResponsibleAIPolicyViolation"):
                return "The request was blocked by the model's content filter. Rephrase the question.";
            case 400 when Contains(text, "context_length_exceeded", "maximum context length", "prompt is too long", "too many tokens"):
                return TooLongMessage;
            case 401:
            case 403:
                return $"The AI service rejected the credentials (HTTP {status}). Check the API key in the connection settings.";
            case 404:
                return "The model deployment was not found. Check the model (deployment) name and the endpoint in the connection settings.";
            case 408:
                return TimeoutMessage;
            case 429:
                return RateLimitMessage;
            // Unlisted statuses, such as 409, give null, and the walk continues inward.
            default:
                return null;
        }
    }

    private static string DescribeAws(AmazonServiceException exception)
    {
        // When ErrorCode is empty, the exception's type name is used in its place, so an exception
        // class named ThrottlingException still matches by name.
        var code = string.IsNullOrEmpty(exception.ErrorCode) ? exception.GetType().Name : exception.ErrorCode;

        switch (code)
        {
            case "AccessDeniedException":
                return "AWS denied access to this Bedrock model. The IAM identity needs the bedrock:InvokeModel and bedrock:InvokeModelWithResponseStream permissions, and access to the model must be enabled in the Bedrock console for this region.";
            // The ValidationException guards are tried in order. One matching neither keyword list
            // gets the generic "Bedrock rejected the request" message.
            case "ValidationException" when Contains(exception.Message, "on-demand throughput", "inference profile"):
                return "This model must be called through an inference profile. Use the inference profile ID or ARN (for example 'us.' followed by the model ID) as the model name.";
            case "ValidationException" when Contains(exception.Message, "too long", "too many tokens", "maximum context"):
                return TooLongMessage;
            case "ValidationException":
                return "Bedrock rejected the request. Check the model ID and AWS region in the connection settings.";
            case "ResourceNotFoundException":
                return "The Bedrock model was not found. Check the model ID and that the model is available in the selected AWS region.";
            case "ThrottlingException":
            case "ServiceQuotaExceededException" or "TooManyRequestsException":
                return RateLimitMessage;
            case "SignatureDoesNotMatch" or "InvalidSignatureException" or "UnrecognizedClientException" or "InvalidClientTokenId":
                return "AWS rejected the access key. Check the AWS access key ID and secret access key in the connection settings.";
            case "ExpiredTokenException" or "ExpiredToken":
                return "The AWS session credentials have expired. Update the session token in the connection settings, or for an SSO profile register the model again to sign in to AWS.";
            case "ModelNotReadyException":
                return "The Bedrock model is not ready yet. Try again in a few moments.";
            case "ModelTimeoutException":
                return TimeoutMessage;
            case "ModelErrorException" or "ServiceUnavailableException" or "InternalServerException":
                return TemporaryMessage;
            default:
                // Unrecognized code: fall back to the HTTP status of the error.
                return exception.StatusCode switch
                {
                    (HttpStatusCode)429 => RateLimitMessage,
                    >= HttpStatusCode.InternalServerError => TemporaryMessage,
                    _ => null,
                };
        }
    }

    private static bool Contains(string text, params string[] values)
    {
        // A null text matches nothing. The matching is a case-insensitive substring search, so
        // "Prompt Is Too Long" contains "prompt is too long".
        return text != null && values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));
    }
}
