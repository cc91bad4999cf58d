/*
 * A mutable set of settings for building an LLM chat client: provider, auth mode, Azure and AWS
 * credentials, endpoint, model and instructions. Setters for credentials and identifiers trim
 * surrounding whitespace, and a null value stays null. ApplicationName and Instructions are stored
 * exactly as given. No validation is done, so any combination of provider, auth mode and fields
 * can be set.
 */
using System;

namespace AlvaVio.Ai;

public class LlmClientConfiguration
{
   private string? m_apiKey;

   private string? m_awsAccessKeyId;

   private string? m_awsProfileName;

   private string? m_awsRegion;

   private string? m_awsSecretAccessKey;

   private string? m_awsSessionToken;

   private string? m_certificateThumbprint;

   private string? m_clientId;

   private string? m_clientSecret;

   private string? m_endpoint;

   private string? m_modelName;

   private string? m_tenantId;

   private string? m_uri;

   public string? ApiKey
   {
      get => m_apiKey;
      // For example, " abc\n" is stored as "abc", while "   " becomes "" rather than null, so a
      // null check alone does not catch a blank value.
      set => m_apiKey = value?.Trim();
   }

   public string? ApplicationName { get; set; }

   /// <summary>
   /// Defaults to ApiKey, the enum's first member, when not set.
   /// </summary>
   public AiChatAuthMode AuthMode { get; set; }

   public string? AwsAccessKeyId
   {
      get => m_awsAccessKeyId;
      set => m_awsAccessKeyId = value?.Trim();
   }

   public string? AwsProfileName
   {
      get => m_awsProfileName;
      set => m_awsProfileName = value?.Trim();
   }

   public string? AwsRegion
   {
      get => m_awsRegion;
      set => m_awsRegion = value?.Trim();
   }

   public string? AwsSecretAccessKey
   {
      get => m_awsSecretAccessKey;
      set => m_awsSecretAccessKey = value?.Trim();
   }

   public string? AwsSessionToken
   {
      get => m_awsSessionToken;
      set => m_awsSessionToken = value?.Trim();
   }

   public string? CertificateThumbprint
   {
      get => m_certificateThumbprint;
      set => m_certificateThumbprint = value?.Trim();
   }

   public string? ClientId
   {
      get => m_clientId;
      set => m_clientId = value?.Trim();
   }

   public string? ClientSecret
   {
      get => m_clientSecret;
      set => m_clientSecret = value?.Trim();
   }

   public string? Endpoint
   {
      get => m_endpoint;
      set => m_endpoint = value?.Trim();
   }

   /// <summary>
   /// Not trimmed, so leading or trailing whitespace and newlines in prompt text are kept.
   /// </summary>
   public string? Instructions { get; set; }

   public string? ModelName
   {
      get => m_modelName;
      set => m_modelName = value?.Trim();
   }

   /// <summary>
   /// Defaults to the first member of AiChatProviderType when not set.
   /// </summary>
   public AiChatProviderType ProviderType { get; set; }

   public string? TenantId
   {
      get => m_tenantId;
      set => m_tenantId = value?.Trim();
   }

   public string? Uri
   {
      get => m_uri;
      set => m_uri = value?.Trim();
   }
}
