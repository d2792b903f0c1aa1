using System;
using System.Diagnostics;

namespace TorvaRo
{
    /// <summary>Opens the support chats in the default browser.</summary>
    internal static class SupportLink
    {
        // A blank number disables the WhatsApp item in the support menu.
        private const string WhatsAppNumber = "15550100100";
        private const string TelegramBot = "accounting_portal_support_bot";

        public static bool HasWhatsApp => !string.IsNullOrWhiteSpace(WhatsAppNumber);

        public static bool TryOpenWhatsApp() => TryOpen("https://wa.me/" + WhatsAppNumber);

        public static bool TryOpenTelegram() => TryOpen("https://t.me/" + TelegramBot);

        private static bool TryOpen(string url)
        {
            try
            {
                // Mono's shell execute never opens an address, so off Windows xdg-open does.
                var start = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? new ProcessStartInfo(url) { UseShellExecute = true }
                    : new ProcessStartInfo("xdg-open", url) { UseShellExecute = false };
                Process.Start(start)?.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
