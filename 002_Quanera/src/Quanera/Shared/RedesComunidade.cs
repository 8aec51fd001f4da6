/*
 * Holds community invite and channel links, and builds the pair of links to show for a language,
 * plus a flat list of every non-empty link.
 */
using System.Collections.Generic;

namespace Quanera.Shared
{
    public struct RedeComunidade
    {
        public string Id;
        public string Nome;
        public string Url;
    }

    public static class RedesComunidade
    {
        public const string Discord = "https://discord.gg/exampleinvite1";
        public const string DiscordSite = "https://discord.gg/exampleinvite2";
        public const string DiscordLauncher = "https://discord.gg/exampleinvite3";
        public const string DiscordBrReserve = "https://discord.gg/exampleinvite4";
        public const string YouTubeBr = "https://www.youtube.com/@ExampleChannelBR";
        public const string YouTubeEn = "https://www.youtube.com/@ExampleChannel";

        public static List<string> ToutesLesAdresses()
        {
            var urls = new List<string>();
            foreach (var url in new[] { Discord, DiscordSite, DiscordLauncher, DiscordBrReserve, YouTubeBr, YouTubeEn })
            {
                // Skips empty constants, so a link set to an empty string drops out of the list
                // instead of adding a blank entry.
                if (!string.IsNullOrEmpty(url))
                {
                    urls.Add(url);
                }
            }
            return urls;
        }

        public static List<RedeComunidade> Para(string idioma, bool doLauncher = false)
        {
            var idioma2 = (idioma ?? "").Trim().ToLowerInvariant();
            // A null or empty language counts as Portuguese; "PT-br " trimmed and lowercased
            // starts with "pt", while "en" falls to the English channel.
            var ehPortugues = idioma2.Length == 0 || idioma2.StartsWith("pt");
            // Falls back to the general Discord link when the launcher link is empty.
            var discord = doLauncher && DiscordLauncher.Length > 0 ? DiscordLauncher : Discord;
            return new List<RedeComunidade>
            {
                new RedeComunidade { Id = "discord", Nome = "Discord", Url = discord },
                new RedeComunidade { Id = "youtube", Nome = "YouTube", Url = ehPortugues ? YouTubeBr : YouTubeEn },
            };
        }
    }
}
