using System;
using System.Linq;

namespace Renmenia
{
    internal static class AdvertisementUriPolicy
    {
        internal static Uri Image(string value)
        {
            return Web(value, false);
        }

        internal static Uri Link(string value)
        {
            return Web(value, true);
        }

        private static Uri Web(string value, bool allowZalrilioRelative)
        {
            // Null becomes empty. Empty text, the word "no" in any case, control characters and
            // backslashes are all rejected before any parsing.
            var text = (value ?? "").Trim();
            if (text.Length == 0 ||
                string.Equals(text, "no", StringComparison.OrdinalIgnoreCase) ||
                text.Any(char.IsControl) ||
                text.Contains("\\"))
            {
                return null;
            }

            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri))
            {
                // Relative text is accepted only for links, and only if it has no colon, does not
                // start with "//", and still resolves onto the portal host.
                if (!allowZalrilioRelative ||
                    text.Contains(":") ||
                    text.StartsWith("//", StringComparison.Ordinal) ||
                    !Uri.TryCreate(new Uri("https://portal.example/"), text, out uri) ||
                    uri.Host != "portal.example")
                {
                    return null;
                }
            }

            if (allowZalrilioRelative &&
                text.StartsWith("/", StringComparison.Ordinal) &&
                !text.StartsWith("//", StringComparison.Ordinal))
            {
                uri = new Uri(new Uri("https://portal.example/"), text);
            }

            // Only http or https with a host and no user info passes.
            return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                   !string.IsNullOrEmpty(uri.Host) &&
                   string.IsNullOrEmpty(uri.UserInfo)
                ? uri
                : null;
        }

        internal static string ErrorCode(Exception error)
        {
            var win32 = error as System.ComponentModel.Win32Exception;
            // A Win32Exception with native code 5 gives "Win32Exception:5". Other exceptions get
            // the HResult as eight hex digits.
            return error.GetType().Name + ":" +
                   (win32 != null ? win32.NativeErrorCode.ToString() :
                       error.HResult.ToString("X8"));
        }
    }
}
