/*
 * Converts an EyeTrackerUrl to a Uri through its string form, mapping null to null. The Uri
 * constructor throws UriFormatException when that string is not a valid absolute URI.
 */
using System;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;

namespace Tobii.EyeX.Configuration.Extensions
{
    public static class EyeTrackerUriExtensions
    {
        public static Uri ToUri(this EyeTrackerUrl uri)
        {
            return uri == null ? null : new Uri(uri.ToString());
        }
    }
}
