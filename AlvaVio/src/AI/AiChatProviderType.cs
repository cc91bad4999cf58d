/*
 * Lists the chat backends a connection can target: a hosted service, Azure AI Foundry or AWS
 * Bedrock.
 */
namespace AlvaVio.Ai;

public enum AiChatProviderType
{
   QuestHosted,

   AzureAiFoundry,

   AwsBedrock
}
