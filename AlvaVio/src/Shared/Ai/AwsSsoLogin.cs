/*
 * Makes sure AWS SSO credentials are usable before work continues, by forcing a token fetch that
 * may start an interactive device-code sign-in. IsSsoProfile tells whether a stored profile uses
 * SSO. EnsureLoggedIn fills in missing SSO options, blocks on the credential fetch for up to five
 * minutes, and turns AWS failures into InvalidOperationException messages naming the profile.
 * OpenVerificationUri is the default prompt, printing the code and trying to open a browser.
 */
using System;
using System.Diagnostics;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.SSOOIDC.Model;

namespace AlvaVio.Shared.Ai;

internal static class AwsSsoLogin
{
    private const string CLIENT_NAME = "AlvaVio";
    private static readonly TimeSpan s_loginTimeout = TimeSpan.FromMinutes(5);

    public static bool IsSsoProfile( CredentialProfile profile )
    {
        // Either a start URL or a session name is enough; whitespace-only values count as unset.
        return !string.IsNullOrWhiteSpace( profile.Options.SsoStartUrl ) ||
               !string.IsNullOrWhiteSpace( profile.Options.SsoSession );
    }

    public static void EnsureLoggedIn( AWSCredentials credentials, string profileName )
    {
        // Other credential types return at once, so callers may pass any profile's credentials.
        if ( credentials is not SSOAWSCredentials ssoCredentials )
            return;

        // Values the caller already set are kept; only blanks get defaults.
        if ( string.IsNullOrWhiteSpace( ssoCredentials.Options.ClientName ) )
            ssoCredentials.Options.ClientName = CLIENT_NAME;

        if ( ssoCredentials.Options.SsoVerificationCallback is null )
            ssoCredentials.Options.SsoVerificationCallback = OpenVerificationUri;

        // This lets an expired or missing token start a fresh device-code sign-in instead of
        // failing.
        ssoCredentials.Options.SupportsGettingNewToken = true;

        try
        {
            // WaitAsync raises TimeoutException after five minutes but does not cancel the pending
            // fetch.
            ssoCredentials.GetCredentialsAsync().WaitAsync( s_loginTimeout ).GetAwaiter().GetResult();
        }
        catch ( TimeoutException timeout )
        {
            throw new InvalidOperationException(
                $"AWS SSO login for profile '{profileName}' timed out after {s_loginTimeout.TotalMinutes:0} minutes. " +
                "Retry and complete the sign-in in the browser.", timeout );
        }
        catch ( AccessDeniedException denied )
        {
            throw new InvalidOperationException(
                $"AWS SSO login for profile '{profileName}' was denied or cancelled in the browser.", denied );
        }
        catch ( Amazon.SSOOIDC.AmazonSSOOIDCException ssooidc ) when ( ssooidc is ExpiredTokenException || ssooidc.InnerException is ExpiredTokenException ||
                                                                       ssooidc.Message.Contains( "expired", StringComparison.OrdinalIgnoreCase ) )
        {
            throw new InvalidOperationException(
                $"AWS SSO login for profile '{profileName}' did not complete before the device code expired. " +
                "Retry and complete the sign-in in the browser.", ssooidc );
        }
        catch ( AmazonServiceException ex )
        {
            throw new InvalidOperationException(
                $"AWS SSO credentials for profile '{profileName}' could not be obtained: {ex.Message}", ex );
        }
        catch ( AmazonClientException ex )
        {
            throw new InvalidOperationException(
                $"AWS SSO login for profile '{profileName}' failed: {ex.Message}", ex );
        }
    }

    private static void OpenVerificationUri( SsoVerificationArguments args )
    {
        Console.WriteLine( $"INFO: AWS SSO login required. Using a browser, visit {args.VerificationUri} and enter " +
                           $"the code {args.UserCode}." );

        try
        {
            // The complete URI is opened through the shell, so the system's default handler
            // launches it.
            Process.Start( new ProcessStartInfo( args.VerificationUriComplete ) { UseShellExecute = true } );
        }
        catch ( Exception ex )
        {
            // A failed launch is only a warning, since the printed URL and code still allow a
            // manual sign-in.
            Console.WriteLine( $"WARNING: Unable to open the browser for AWS SSO login: {ex.Message}" );
        }
    }
}
