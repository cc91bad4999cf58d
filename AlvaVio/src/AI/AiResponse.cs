/*
 * Holds one AI answer together with its ResponseType. When detection is on, any text that contains
 * "Access Forbidden" or "Status: 403" (case-insensitive) is replaced by a notice. That notice is
 * static, so it is shared by every instance. Each Assign method sets both the type and the text.
 * AssignResponse then moves a tagged suggested-questions block out of the text and into
 * SuggestedQuestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlvaVio.Ai;

[Serializable]
public class AiResponse
{
   public ResponseType ResponseType;
   private const string ACCESS_FORBIDDEN = "Access Forbidden";
   private const string DEFAULT_AI_ACCESS_DENIED_FEATURE_DISABLED = "It looks like one or more AI services included in your license may be disabled. Please try the following:\r\n\r\n- Refresh your license – in the top-right corner of the product, open the drop-down menu and select Refresh License.\r\n- [Check the Licensing Portal to confirm that AI services are enabled for your license.](https://support.vendor.example/kb/4374955/how-to-enable-ai-feature-of-toad)";
   /// <summary>
   /// Static and mutable, so a message set by ConfigureToolDisabledMessage applies to every
   /// instance created or assigned after that call.
   /// </summary>
   private static string s_toolDisabledMessage = DEFAULT_AI_ACCESS_DENIED_FEATURE_DISABLED;
   private const string STATUS_CODE_403 = "Status: 403";

   /// <summary>
   /// Lets the host replace the message shown when AI access is forbidden,
   /// e.g. with a translated string. Empty / null is a no-op.
   /// </summary>
   public static void ConfigureToolDisabledMessage(string message)
   {
      if (!string.IsNullOrWhiteSpace(message)) s_toolDisabledMessage = message;
   }

   public string? Response { get; set; }

   public Dictionary<string, string> Files { get; set; } = new Dictionary<string, string>();

   public List<string> SuggestedQuestions { get; set; } = new List<string>();

   public void AssignErrorResponse(string errorMessage, bool detectLicenceError = true)
   {
      ResponseType = ResponseType.Error;
      // When a marker is found, the whole error text is replaced and the original is lost; pass
      // false to keep the text exactly as given.
      Response = detectLicenceError && ValidateResponse(errorMessage) ? s_toolDisabledMessage : errorMessage;
   }

   public void AssignCancelledResponse()
   {
        ResponseType = ResponseType.Cancelled;
        Response = "Request cancelled.";
   }

   /// <summary>
   /// No marker check is done here, so the caller chooses the type, such as AuthRequired or
   /// Forbidden, and the text is stored unchanged.
   /// </summary>
   public void AssignAuthErrorResponse(ResponseType responseType, string errorMessage)
   {
        ResponseType = responseType;
        Response = errorMessage;
   }

   public void AssignResponse(string response, bool detectLicenceError = true)
   {
      ResponseType = ResponseType.Ok;
      Response = detectLicenceError && ValidateResponse(response) ? s_toolDisabledMessage : response;
      // Runs after any substitution, so the stored text, which may be the notice, is the text that
      // gets scanned for suggestions.
      ExtractSuggestedQuestion();
   }

   public void ExtractSuggestedQuestion() {
      if (string.IsNullOrEmpty(Response)) { return; }

      // Tag words allow any spacing and any case, for example "< suggested  Questions >". The lazy
      // (.*?) stops at the nearest closing tag, and Singleline lets the block span several lines.
      const string pattern = @"<\s*Suggested\s+questions\s*>(.*?)<\s*/\s*Suggested\s+questions\s*>";

      Match match = Regex.Match(Response, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);

      if (!match.Success) {
         return;
      }

      // Split keeps empty entries, and the loop below drops them after trimming. For example, "\n
      // Q1 \n\nQ2\n" gives ["Q1","Q2"].
      List<string> suggestedQuestions = match.Groups[1].Value
          .Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
          .ToList();

      // The list is cleared only when a block is found; with no block, any suggestions already in
      // the list are kept.
      SuggestedQuestions.Clear();

      suggestedQuestions.ForEach(line =>
      {
         string trimmed = line.Trim();
         if (!string.IsNullOrEmpty(trimmed)) {
            SuggestedQuestions.Add(trimmed);
         }
      });

      // Removes only the first matched block, tags included. The surrounding text is not trimmed,
      // and any later blocks stay in Response.
      Response = Response.Remove(match.Index, match.Length);
   }

   private static bool ValidateResponse(string response)
   {
      // A case-insensitive substring test, so the markers match anywhere in the text. For example,
      // an answer that merely quotes "status: 403" is also replaced.
      return response.IndexOf(ACCESS_FORBIDDEN, StringComparison.OrdinalIgnoreCase) >= 0 || response.IndexOf(STATUS_CODE_403, StringComparison.OrdinalIgnoreCase) >= 0;
   }
}
