using System;
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AlvaVio.Ai;

/// <summary>
/// Drops the "stream_options" property if a chat-completions endpoint rejects it with an
/// HTTP 422. Remembered so that later requests leave it out before the first send.
/// </summary>
internal sealed class StreamOptionsFallbackPolicy : PipelinePolicy
{
   private const string StreamOptions = "stream_options";
   /// <summary>
   /// Volatile because one policy instance is shared by concurrent requests.
   /// </summary>
   private volatile bool m_unsupported;

   public override void Process(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
   {
      // Once the flag is set, stream_options is removed before the first send.
      if (m_unsupported) TryRemoveStreamOptions(message);
      ProcessNext(message, pipeline, currentIndex);
      // Retry only when the body actually had stream_options; otherwise the 422 is returned as is.
      // A request sent before another one set the flag still retries its own rejection.
      if (IsStreamOptionsRejected(message) && TryRemoveStreamOptions(message))
      {
            m_unsupported = true;
            // Dispose the rejected response before resending on the same message.
            message.Response?.Dispose();
            ProcessNext(message, pipeline, currentIndex);
      }
   }

   public override async ValueTask ProcessAsync(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
   {
      if (m_unsupported) TryRemoveStreamOptions(message);
      await ProcessNextAsync(message, pipeline, currentIndex);
      if (IsStreamOptionsRejected(message) && TryRemoveStreamOptions(message))
      {
            m_unsupported = true;
            message.Response?.Dispose();
            await ProcessNextAsync(message, pipeline, currentIndex);
      }
   }

   private static bool IsStreamOptionsRejected(PipelineMessage message)
   {
      // Only a 422 whose body names stream_options counts as a rejection.
      if (message.Response?.Status != 422) return false;
      // Buffering lets the body be read here and still be read by the caller.
      message.Response.BufferContent();
      return message.Response.Content.ToString().Contains(StreamOptions, StringComparison.Ordinal);
   }

   private static bool TryRemoveStreamOptions(PipelineMessage message)
   {
      if (message.Request.Content is null) return false;
      using var buffer = new MemoryStream();
        message.Request.Content.WriteTo(buffer);
      // A non-object JSON body, or one without the property, is left as it was.
      if (JsonNode.Parse(buffer.ToArray()) is not JsonObject body || !body.Remove(StreamOptions)) return false;
      message.Request.Content = BinaryContent.Create(BinaryData.FromString(body.ToJsonString()));
      return true;
   }
}
