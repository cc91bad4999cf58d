/*
 * Pipeline policy that removes the "api-key" header only when its value equals the placeholder
 * given to the constructor, then passes the message on. A real key is left in place. The sync and
 * async paths run the same check before forwarding.
 */
using Azure;
using System;
using System.ClientModel.Primitives;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlvaVio.Ai;

/// <summary>
/// Removes the api-key header from a request when it carries the given dummy value.
/// </summary>
internal sealed class RemoveApiKeyHeaderPolicy : PipelinePolicy
{
   private readonly string m_dummyApiKey;

   public RemoveApiKeyHeaderPolicy(string dummyApiKey)
   {
      m_dummyApiKey = dummyApiKey;
   }

   public override void Process(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
   {
      RemoveApiKey(message);
      ProcessNext(message, pipeline, currentIndex);
   }

   public override ValueTask ProcessAsync(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
   {
      RemoveApiKey(message);
      return ProcessNextAsync(message, pipeline, currentIndex);
   }

   private void RemoveApiKey(PipelineMessage message)
   {
        // Ordinal, case-sensitive comparison, so a value that differs only in case or whitespace
        // is kept.
        if (message.Request.Headers.TryGetValue("api-key", out string? value) && string.Equals(value, m_dummyApiKey, StringComparison.Ordinal))
      {
            message.Request.Headers.Remove("api-key");
        }
   }
}
