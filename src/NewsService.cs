/*
 * Fetches the launcher's news as JSON and maps it onto NewsItem objects, or supplies a single
 * built-in item when there is nothing to show; the window uses one or the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BelvaTia
{
    /// <summary>
    /// The DataMember names bind the lowercase JSON keys, and a key missing from an entry leaves
    /// its property null.
    /// </summary>
    [DataContract]
    internal sealed class NewsItem
    {
        [DataMember(Name = "title")] internal string Title { get; set; }
        [DataMember(Name = "date")] internal string Date { get; set; }
        [DataMember(Name = "summary")] internal string Summary { get; set; }
        [DataMember(Name = "url")] internal string Url { get; set; }
    }

    // The news list from the NewsUrl setting: a JSON array of {title, date, summary, url}.
    internal static class NewsService
    {
        // A blank NewsUrl gives an empty list, so the window shows the built-in items instead.
        internal static List<NewsItem> Load()
        {
            string url = LauncherSettings.Get("NewsUrl").Trim();
            if (url.Length == 0) return new List<NewsItem>();
            byte[] body;
            // The whole body is downloaded before parsing. Network and HTTP failures are not
            // caught here and reach the caller, as do parse errors from ReadObject.
            using (WebClient client = ModUpdater.NewClient()) body = client.DownloadData(url);
            using (MemoryStream stream = new MemoryStream(body))
                return (List<NewsItem>)new DataContractJsonSerializer(typeof(List<NewsItem>)).ReadObject(stream);
        }

        /// <summary>
        /// Always one item, with an empty date and a link to the launcher's website; its title and
        /// summary are passed to UiText.T as a Russian and an English pair.
        /// </summary>
        internal static List<NewsItem> Fallback()
        {
            return new List<NewsItem>
            {
                new NewsItem
                {
                    Title = UiText.T("Добро пожаловать на сервер сообщества", "Welcome to the community server"),
                    Date = "",
                    Summary = UiText.T("Star Conflict Europe - Unofficial Server: сервер, который держат сами игроки. Новости, события и помощь с подключением — на нашем сайте.",
                                       "Star Conflict Europe - Unofficial Server: a server run by the players themselves. News, events and help with connecting are on our website."),
                    Url = LauncherForm.WebsiteUrl
                }
            };
        }
    }
}
