/*
 * Lets each HTTP request carry its own timeout in its Properties bag. TimeoutHandler reads that
 * timeout, or uses DefaultTimeout when none is set, cancels the request once it runs out, and
 * reports this as a TimeoutException instead of a cancellation.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
	public static class HttpRequestExtensions
	{
		private static string TimeoutPropertyKey = "RequestTimeout";

		public static void SetTimeout( this HttpRequestMessage request, TimeSpan? timeout )
		{
			if ( request == null )
			{
				throw new ArgumentNullException( nameof( request ) );
			}

			request.Properties[TimeoutPropertyKey] = timeout;
		}

		public static TimeSpan? GetTimeout( this HttpRequestMessage request )
		{
			if ( request == null )
			{
				throw new ArgumentNullException( nameof( request ) );
			}

			// A stored null, or a value that is not a TimeSpan, reads back as null, so the handler
			// falls back to DefaultTimeout.
			if ( request.Properties.TryGetValue( TimeoutPropertyKey, out object value ) &&
				value is TimeSpan ts )
			{
				return ts;
			}

			return null;
		}
	}

	public class TimeoutHandler : DelegatingHandler
	{
		public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds( 100 );

		protected override async Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken cancellationToken )
		{
			using ( CancellationTokenSource cts = GetCancellationTokenSource( request, cancellationToken ) )
			{
				try
				{
					// When no token source was created, the caller's token is passed through
					// unchanged.
					return await base
						.SendAsync( request, cts?.Token ?? cancellationToken )
						.ConfigureAwait( false );
				}
				catch ( OperationCanceledException ) when ( !cancellationToken.IsCancellationRequested )
				{
					// This runs only when the caller's own token was not cancelled, so the
					// cancellation must come from the timer; a cancellation by the caller
					// propagates unchanged.
					throw new TimeoutException();
				}
			}
		}

		private CancellationTokenSource GetCancellationTokenSource( HttpRequestMessage request, CancellationToken cancellationToken )
		{
			TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;

			// InfiniteTimeSpan means no timer is needed, so null is returned and the using block
			// has nothing to dispose.
			if ( timeout == Timeout.InfiniteTimeSpan )
			{
				//// No need to create a CTS if there's no timeout
				return null;
			}

			// The source is linked, so either the caller cancelling or the timer firing cancels
			// the send.
			var cts = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
			cts.CancelAfter( timeout );

			return cts;
		}
	}


}
