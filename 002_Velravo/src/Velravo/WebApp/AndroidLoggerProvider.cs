/*
 * Creates Android loggers that all read their tag through a single provider, which holds the
 * options. AddAndroid registers that provider and can override the tag.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Android.Util;

namespace Velravo.WebApp
{
	public class AndroidLoggerProvider : ILoggerProvider
	{
		private readonly AndroidLoggerProviderOptions options;

		public AndroidLoggerProvider(IOptions<AndroidLoggerProviderOptions> options)
		{
			// A missing options object or value falls back to the default tag "WebApp".
			this.options = options?.Value ?? new AndroidLoggerProviderOptions();
		}

        public string Tag => options.Tag;

		public ILogger CreateLogger(string categoryName)
		{
            return new AndroidLogger(this, categoryName);
		}

		/// <summary>
		/// The provider owns nothing, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}
	}

    public class AndroidLoggerProviderOptions
    {
        public string Tag { get; set; } = "WebApp";
    }

    public static class AndroidLoggingBuilderExtensions
    {
        /// <summary>
        /// The provider is a singleton, so all loggers share one tag. The tag is configured only
        /// when one is passed; otherwise the default or an earlier setting stays.
        /// </summary>
        public static ILoggingBuilder AddAndroid(this ILoggingBuilder builder, string? tag = null)
        {
            if (builder is null) throw new ArgumentNullException(nameof(builder));

            builder.Services.AddSingleton<ILoggerProvider, AndroidLoggerProvider>();
            if (tag is not null)
            {
                builder.Services.Configure<AndroidLoggerProviderOptions>(options =>
                {
                    options.Tag = tag;
                });
            }

            return builder;
        }
    }
}
