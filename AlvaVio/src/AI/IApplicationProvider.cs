/*
 * IApplicationProvider lets the AI code fetch per-URL request headers and report exceptions.
 * ApplicationProvider does this by POSTing JSON to URIs set by the host, and leaving a URI null
 * turns that feature off. Header lookup blocks until its reply arrives. Exception logging and
 * tool-invocation notices are sent without waiting, and their failures are ignored. All calls
 * share one static HttpClient.
 */
using ModelContextProtocol;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

using AlvaVio.AI.Shared.Communication;

namespace AlvaVio.Ai;

public interface IApplicationProvider
{
   Dictionary<string, string> GetHeader(string url);

    void LogException(Exception ex);
}

public class ApplicationProvider : IApplicationProvider
   {
   public string? ExceptionUri { get; set; }
   public string? HeaderUri { get; set; }

   /// <summary>
   /// URI for the tool-invocation notification API.
   /// </summary>
   public string? ToolInvocationUri { get; set; }

   /// <summary>
   /// One client is shared by every instance and every call instead of being created per request.
   /// </summary>
   private static readonly HttpClient s_httpClient = new HttpClient();
   
      public Dictionary<string, string> GetHeader(string url)
   {
      // A null HeaderUri yields an empty dictionary, so callers add no headers.
      if (HeaderUri != null)
      {
            // The body is the serialized target URL, which lets the host return different headers
            // for each endpoint.
            string data = Serializer.Serialize(url);
            return CallApiFunc<Dictionary<string, string>>(HeaderUri, data);
      }
      return new Dictionary<string, string>(); 
   }

   public void LogException(Exception ex)
   {
      if (ExceptionUri != null)
      {
            // Only the exception message is sent, without its type or stack trace.
            CallApi(ExceptionUri, Serializer.Serialize(ex.Message));
      }
   }

   /// <summary>
   /// Blocks the calling thread until the POST completes. Transport failures come out of Wait
   /// wrapped in AggregateException, and a non-success status throws HttpRequestException from
   /// EnsureSuccessStatusCode.
   /// </summary>
   public static T? CallApiFunc<T>(string url, string content)
   {
      var request = new HttpRequestMessage(HttpMethod.Post, url);

      // Blank or whitespace content sends the POST with no body.
      if (!string.IsNullOrWhiteSpace(content))
      {
            request.Content = new StringContent(content, null, "application/json");
      }

      Task<HttpResponseMessage> task = s_httpClient.SendAsync(request);

      task.Wait();

      return Serializer.Deserialize<T>(task.Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
   }

   public void NotifyToolInvocation(string toolName, bool success, bool isMcp, string mcpUrl)
   {
      if (ToolInvocationUri != null)
      {
            // The anonymous property names become the JSON keys. mcp_url is null unless isMcp is
            // true, so a URL passed for a non-MCP tool is dropped.
            string body = Serializer.Serialize(new { tool_name = toolName, success, is_mcp = isMcp, mcp_url = isMcp ? mcpUrl : null });
            CallApi(ToolInvocationUri, body);
      }
   }

   internal static void CallApi(string url, string jsonContent)
   {
      // The task is discarded, so this returns before the request finishes and the caller never
      // learns the outcome.
      _ = PostAsync(url, jsonContent);
   }

   private static async Task PostAsync(string url, string jsonContent)
   {
      try
      {
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            if (jsonContent != null)
            {
               request.Content = new StringContent(jsonContent, null, "application/json");
            }

            // The response is disposed at once and its status is never checked; the empty catch
            // below swallows every failure.
            using var _ = await s_httpClient.SendAsync(request);
      }
      catch
      {
            
      }
   }
}
