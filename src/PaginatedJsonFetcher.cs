/*
 * Pages through a JSON array endpoint using limit and offset query parameters and concatenates the
 * pages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Finch;

namespace Finch
{
    public class PaginatedJsonFetcher
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public PaginatedJsonFetcher(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient;
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// Paging stops on an empty page or on a page shorter than limit. With limit 100, pages of
        /// 100, 100 and 40 make three requests and return 240 items. With exactly 200 items, a
        /// third request comes back empty.
        /// </summary>
        public async Task<List<T>> FetchAllJsonAsync<T>(string accessToken, int limit = 100)
        {
            var allData = new List<T>();
            var offset = 0;
            var hasMore = true;

            while (hasMore)
            {
                var items = await FetchJsonAsync<T>(accessToken, limit, offset);
                if (items.Any())
                {
                    allData.AddRange(items);
                    offset += limit;
                    hasMore = items.Count == limit;
                }
                else
                {
                    hasMore = false;
                }
            }

            return allData;
        }

        private async Task<List<T>> FetchJsonAsync<T>(string accessToken, int limit, int offset)
        {
            var url = $"{_baseUrl}?limit={limit}&offset={offset}";
            
            // Any failure, whether HTTP status, network or JSON, is rethrown with the URL, offset
            // and limit, and the original is kept as the inner exception. A single failed page
            // therefore fails FetchAllJsonAsync and discards the pages already fetched.
            try
            {
                var request = SyncHelper.CreateRequestMessage(HttpMethod.Get, url, accessToken);
                var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                // Each page must be a JSON array, and it is deserialized with
                // GeometryBaseConverter registered.
                return JsonConvert.DeserializeObject<List<T>>(content, new GeometryBaseConverter());
            }
            catch (System.Exception ex)
            {
                // Throw verbose error
                throw new System.Exception($"Error fetching paginated data from URL '{url}' (offset={offset}, limit={limit}): {ex.Message}", ex);
            }
        }
    }
}
