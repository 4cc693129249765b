/*
 * Signs the user in to Microsoft Graph through MSAL and hands each token, with the serialized
 * token cache, to the shared Office365Credentials. A silent refresh copies the stored cache into
 * _tokenCache. It then builds a client whose before-access hook loads that cache, picks the first
 * cached account and requests a token silently. After-access hooks write the changed cache back
 * into _tokenCache before it is passed on. If interaction is required, it falls back to an
 * interactive sign-in.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using Finkit.ManicTime.Shared.Logging;
	using Microsoft.Identity.Client;
	using System;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	public class Office365Authentication
	{
		private readonly Office365Credentials _credentials;
		/// <summary>
		/// Shared by both hooks; null means there is nothing to load into a new client.
		/// </summary>
		private byte[] _tokenCache = null;
		private const string TokenV3Format = "MsalV3";

		public Office365Authentication(Office365Credentials globalCredentials)
		{
			_credentials = globalCredentials;
		}

		public async Task AuthenticateAsync(CancellationToken cancellationToken)
		{
			IPublicClientApplication client = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
				.WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
				.WithRedirectUri(AuthenticationConstants.ReplyUri)
				.Build();

			// Set before acquiring, so _tokenCache already holds the new cache when
			// SetGlobalCredentials reads it below.
			client.UserTokenCache.SetAfterAccess(OnTokenCacheUpdate);
			AuthenticationResult authenticationResult = await client.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

			_credentials.SetGlobalCredentials(authenticationResult, _tokenCache, TokenV3Format);
		}

		public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
		{
			try
			{
				// Read first, so the before-access hook has the stored cache to load.
				_tokenCache = _credentials.SerializedTokenCache;
				if (shouldAuthenticate)
				{
					await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
					return;
				}


				var client = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
				.WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
				.WithRedirectUri(AuthenticationConstants.ReplyUri)
				.Build();

				client.UserTokenCache.SetBeforeAccess(OnTokenCacheUpdateBeforeAccess);
				// The after-access hook is registered only after this call, so listing accounts
				// cannot overwrite _tokenCache.
				var result = await client.GetAccountsAsync().ConfigureAwait(false);

				client.UserTokenCache.SetAfterAccess(OnTokenCacheUpdate);
				// With an empty cache FirstOrDefault yields null, and the silent call then
				// requires interaction, which is handled by the MsalUiRequiredException branch.
				AuthenticationResult authenticationResult = await client.AcquireTokenSilent(AuthenticationConstants.GraphScopes, result.FirstOrDefault()).ExecuteAsync();
				_credentials.SetGlobalCredentials(authenticationResult, _tokenCache, TokenV3Format);
			}
			catch (MsalUiRequiredException)
			{
				await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				// Other failures are logged and passed on, so the caller does not go on with an
				// expired or missing token.
				ApplicationLog.WriteError(e);
				throw;
			}
		}

		private void OnTokenCacheUpdateBeforeAccess(TokenCacheNotificationArgs args)
		{
			if (_tokenCache != null)
			{
				try
				{
					// false keeps whatever the cache already holds instead of clearing it first.
					args.TokenCache.DeserializeMsalV3(_tokenCache, false);
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					try
					{
						// If the bytes are not in MSAL v3 format, ADAL v3 is tried. A failure here
						// is only logged, which leaves the cache empty.
						args.TokenCache.DeserializeAdalV3(_tokenCache);
					}
					catch (Exception ex2)
					{
						ApplicationLog.WriteError(ex2);
					}
				}
			}
		}

		private void OnTokenCacheUpdate(TokenCacheNotificationArgs args)
		{
			// Serializes only on change, so plain reads keep the bytes already loaded.
			if (args.HasStateChanged)
			{
				_tokenCache = args.TokenCache.SerializeMsalV3();
			}
		}
	}
}
