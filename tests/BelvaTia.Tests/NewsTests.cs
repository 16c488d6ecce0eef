/*
 * Checks that the news list is parsed from a served JSON array, and that it is empty while NewsUrl
 * is blank, as it is after Scratch.Reset.
 */
using System;
using System.Linq;
using Xunit;

namespace BelvaTia.Tests
{
    public class NewsTests
    {
        public NewsTests()
        {
            Scratch.Reset();
        }

        [Fact]
        public void NewsIsReadFromTheServedListAndABlankAddressGivesNone()
        {
            Assert.Empty(NewsService.Load());
            using (HttpsSite site = new HttpsSite())
            {
                // The Cyrillic texts travel as UTF-8 without a BOM, as Put writes them, and must
                // come back unchanged.
                site.Put("news.json", "[{\"title\": \"Турнир\", \"date\": \"2026-12-01\", \"summary\": \"Сбор в 20:00\", \"url\": \"https://127.0.0.1/t\"}]");
                LauncherSettings.Set("NewsUrl", site.Url("news.json"));
                NewsItem item = NewsService.Load().Single();
                Assert.Equal("Турнир", item.Title);
                Assert.Equal("2026-12-01", item.Date);
                Assert.Equal("Сбор в 20:00", item.Summary);
                Assert.Equal("https://127.0.0.1/t", item.Url);
            }
        }
    }
}
