/*
 * Lists the ways a chat connection can authenticate: API key, Entra sign-in, service principal
 * secret or certificate, or AWS credentials.
 */
namespace AlvaVio.Ai;

public enum AiChatAuthMode
{
   ApiKey,

   EntraInteractive,

   ServicePrincipalSecret,

   ServicePrincipalCertificate,

   AwsAccessKey,

   AwsProfile,

   AwsDefault
}
