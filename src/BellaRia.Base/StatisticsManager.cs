/*
 * Tracks cloud service health and online statistics by polling from Update, and wraps the stats,
 * testing and supporter-credit endpoints. Update starts background fetches that nothing awaits,
 * each at most every ten seconds. Their results land in public properties, and ServerStatus reads
 * those properties to classify connectivity from timestamps and response time. Credits of each
 * type are cached after a successful fetch and served from that cache by GetUserCreditsCached.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text.Json;
using System.Net;
using System.IO;
using System.Collections.Generic;
using Elements.Core;
using System.Net.Http;

namespace BellaRia.Base
{
    public class StatisticsManager : BellaRiaModule
    {
        public string ServerStatusEndpoint { get; private set; }
        /// <summary>
        /// The checks run from most to least severe. No state fetch within 60 seconds gives
        /// NoInternet; then a server-reported LastUpdate older than 60 seconds gives Down; then a
        /// response time over 500 ms gives Slow. For example, a fetch 20 seconds ago with a server
        /// LastUpdate 70 seconds ago gives Down whatever the response time. Before any fetch,
        /// LastServerStateFetch is DateTime.MinValue, so the status starts as NoInternet.
        /// </summary>
        public ServerStatus ServerStatus
        {
            get
            {
                if ((DateTime.UtcNow - LastServerStateFetch).TotalSeconds >= 60)
                {
                    return ServerStatus.NoInternet;
                }
                if ((DateTime.UtcNow - LastServerUpdate).TotalSeconds >= 60)
                {
                    return ServerStatus.Down;
                }
                if (ServerResponseTime > 500)
                {
                    return ServerStatus.Slow;
                }
                return ServerStatus.Good;
            }
        }
        public OnlineStats OnlineStats { get; private set; }
        public long ServerResponseTime { get; private set; }
        public DateTime LastServerUpdate { get; private set; }
        public DateTime LastServerStateFetch { get; private set; }
        public DateTime LastLocalServerResponse { get; private set; }
        /// <summary>
        /// Both poll timestamps start at DateTime.MinValue, so the first Update triggers both
        /// fetches at once.
        /// </summary>
        private DateTime _lastServerStatsUpdate;
        private DateTime _lastOnlineStatsUpdate;
        private Dictionary<CreditType, List<CreditUser>> _userCredits = new Dictionary<CreditType, List<CreditUser>>();

        public StatisticsManager(BellaRiaInterface cloud, string serverStatusEndpoint) : base(cloud)
        {
            ServerStatusEndpoint = serverStatusEndpoint;
        }

        public void Update() 
        {
            if ((DateTime.UtcNow - _lastServerStatsUpdate).TotalSeconds >= 10.0)
            {
                // The timestamp is set when the task starts, not when it finishes, so a fetch
                // slower than ten seconds can overlap the next one.
                _ = Task.Run(async () => {
                    var result = await GetServerStatistics().ConfigureAwait(false);
                    if (result.IsOK)
                    {
                        ServerResponseTime = result.Entity.ResponseTimeMilliseconds;
                        LastServerUpdate = result.Entity.LastUpdate;
                    }
                    // LastServerStateFetch advances whenever the result has a nonzero State,
                    // whether or not statistics were parsed.
                    if (result.State != 0)
                    {
                        LastServerStateFetch = DateTime.UtcNow;
                    }
                });
                _lastServerStatsUpdate = DateTime.UtcNow;
            }
            if ((DateTime.UtcNow - _lastOnlineStatsUpdate).TotalSeconds >= 10.0)
            {
                _ = Task.Run(async () => {
                    try {
                        var statsResult = await GetOnlineStats().ConfigureAwait(false);
                        // GetOnlineStats returns null on a failed or empty response, and in that
                        // case the previous stats are kept.
                        OnlineStats = statsResult ?? OnlineStats;
                    }
                    catch (Exception ex) {
                        UniLog.Error("Exception when fetching OnlineUserstats:\n" + ex, true);
                    }
                });

                _lastOnlineStatsUpdate = DateTime.UtcNow;
            }
        }

        public Task<CloudResult> HealthCheck()
        {
            return Api.GET("testing/healthcheck");
        }

        public Task<CloudResult> Ping()
        {
            return Api.GET("testing/ping");
        }
        public Task<CloudResult> NotifyOnlineInstance(string machineId)
        {
            return Api.POST($"stats/instanceOnline/{machineId}", null);
        }

        /// <summary>
        /// Queries ServerStatusEndpoint directly with Cloud.SafeHttpClient rather than through Api.
        /// A non-success status comes back with that status code and no entity. An empty body or
        /// any exception gives status 0 and no entity. The static UseNewtonsoftJson flag picks the
        /// deserializer.
        /// </summary>
        public async Task<CloudResult<ServerStatistics>> GetServerStatistics()
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ServerStatusEndpoint))
                {
                    using HttpResponseMessage response = await Cloud.SafeHttpClient.SendAsync(request).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return new CloudResult<ServerStatistics>(null, response.StatusCode, null, 1);
                    }

                    if (BellaRiaInterface.UseNewtonsoftJson)
                    {
                        string responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (string.IsNullOrEmpty(responseString))
                        {
                            return new CloudResult<ServerStatistics>(null, 0, null, 1);
                        }
                        var entity = JsonConvert.DeserializeObject<ServerStatistics>(responseString);
                        return new CloudResult<ServerStatistics>(entity, HttpStatusCode.OK, null, 1);
                    }
                    else
                    {
                        // With no Content-Length header, the lifted comparison against null is
                        // false, so such responses take the empty branch.
                        if (response.Content.Headers.ContentLength > 0)
                        {
                            using (Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                var entity = await System.Text.Json.JsonSerializer.DeserializeAsync<ServerStatistics>(responseStream).ConfigureAwait(false);
                                return new CloudResult<ServerStatistics>(entity, HttpStatusCode.OK, null, 1);
                            }
                        }
                        else
                        {
                            return new CloudResult<ServerStatistics>(null, 0, null, 1);
                        }
                    }
                }
            }
            catch (Exception)
            { }
            return new CloudResult<ServerStatistics>(null, 0, null, 1);
        }

        public async Task<OnlineStats> GetOnlineStats()
        {
            CloudResult<OnlineStats> stats = await Api.GET<OnlineStats>($"stats/onlineStats").ConfigureAwait(false);
            if (stats.IsOK && stats.Entity != null)
            {
                return stats.Entity;
            }
            return null;
        }

        public async Task<CloudStats> GetCloudStats()
        {
            CloudResult<CloudStats> stats = await Api.GET<CloudStats>("stats/cloudStats").ConfigureAwait(false);
            if (stats.IsOK && stats.Entity != null)
            {
                return stats.Entity;
            }
            return null;
        }

        public async Task<GlobalFundingStats> GetFundingStats()
        {
            CloudResult<GlobalFundingStats> stats = await Api.GET<GlobalFundingStats>($"stats/fundingStats").ConfigureAwait(false);
            if (stats.IsOK && stats.Entity != null)
            {
                return stats.Entity;
            }
            return null;
        }

        /// <summary>
        /// Retrieves the credits for a given type (non-cached)
        /// </summary>
        /// <param name="type">Type of credit to retrieve.</param>
        /// <returns></returns>
        public async Task<CloudResult<List<CreditUser>>> GetUserCredits(CreditType type)
        {
            // Maps each supported credit type to its path segment. Any other value throws before a
            // request is sent.
            string endpoint = type switch
            {
                CreditType.Basic => "basic",
                CreditType.Prominent => "prominent",
                CreditType.Spoken => "spoken",
                CreditType.Sponsor => "sponsor",
                _ => throw new ArgumentException("Invalid credit type: " + type.ToString()),
            };

            var res =  await Api.GET<List<CreditUser>>($"supporters/credits/{endpoint}");
            if (res.IsOK) {
                lock(_userCredits) {
                    // The result is copied into a new list before caching. Failed requests are not
                    // cached.
                    _userCredits[type] = new List<CreditUser>(res.Entity);
                }    
            }
            return res;
        }   

        /// <summary>
        /// Retrieves the credits for a given type (cached)
        /// 
        /// Note that it may return a null list if the load from server failed.
        /// </summary>
        /// <param name="type">Type of credit to retrieve.</param>
        /// <returns>List of credits</returns>
        public async Task<List<CreditUser>> GetUserCreditsCached(CreditType type) {
            // Every caller gets the same cached list instance. On a miss, the non-cached call
            // fills the cache; a failed load returns null without caching, so the next call
            // retries.
            lock(_userCredits) 
            {
                if (_userCredits.TryGetValue(type, out var list)) 
                {
                    return list;
                }
            }

            var res = await GetUserCredits(type).ConfigureAwait(false);
            return res?.Entity;
        }
    }
}
