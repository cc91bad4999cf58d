/*
 * Adds headers from IApplicationProvider.GetHeader(uri) to outgoing requests. One class does this
 * as a System.ClientModel pipeline policy, the other as an HttpClient DelegatingHandler for the
 * MCP client. Headers are fetched again for every request, so their values can change between
 * calls.
 */
using ModelContextProtocol;
using System;
using System.ClientModel.Primitives;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlvaVio.Ai;

public class CustomHeaderPolicy : PipelinePolicy
{
   private readonly IApplicationProvider m_provider;
   private readonly string m_uri;

   public CustomHeaderPolicy(IApplicationProvider provider, string uri)
   {
      m_provider = provider;
      m_uri = uri;
   }

   public override void Process(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
   {
      Dictionary<string, string> headers = m_provider.GetHeader(m_uri);
      foreach (var header in headers)
      {
            // Set replaces any header of the same name, so the provider's values override ones
            // added earlier in the pipeline.
            message.Request.Headers.Set(header.Key, header.Value);
      }
      ProcessNext(message, pipeline, currentIndex);
   }

   public override ValueTask ProcessAsync(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
   {
        // GetHeader is synchronous, so the async path waits for it before handing the message on.
        Dictionary<string, string> headers = m_provider.GetHeader(m_uri);
        foreach (var header in headers)
      {
            message.Request.Headers.Set(header.Key, header.Value);
      }
        return ProcessNextAsync(message, pipeline, currentIndex);
    }
   
}

public class CustomMcpHeaderHandler : DelegatingHandler
{
   private readonly IApplicationProvider m_provider;
   private readonly string m_uri;

   public CustomMcpHeaderHandler(HttpMessageHandler innerHandler, IApplicationProvider provider, string uri) : base(innerHandler)
   {
      m_provider = provider;
      m_uri = uri;
   }

   protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
   {
      Dictionary<string, string> headers = m_provider.GetHeader(m_uri);
      foreach (var header in headers)
      {
            // Unlike the policy above, Add appends values, so a header already on the request is
            // not replaced.
            request.Headers.Add(header.Key, header.Value);
      }
      return await base.SendAsync(request, cancellationToken);
    
   }
}
