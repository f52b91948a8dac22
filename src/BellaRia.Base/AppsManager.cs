/*
 * Fetches universe and SAML identity provider data from the cloud API and keeps the current
 * universe. Initialize is the entry point: for a non-empty id it fetches that universe through
 * GetUniverse and stores it in Universe only if the request succeeds. Otherwise it logs and leaves
 * any earlier value in place.
 */
using Elements.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BellaRia.Base
{
    public class AppsManager : BellaRiaModule
    {
        public Universe Universe { get; set; }

        public AppsManager(BellaRiaInterface cloud) : base(cloud)
        {
        }
        /// <summary>
        /// A null, empty or whitespace-only id requests the unfiltered provider list. Any other id
        /// is sent as a universeId query parameter.
        /// </summary>
        public Task<CloudResult<List<SamlIdentityProvider>>> GetSamlProviders(string universeId)
        {
            if (string.IsNullOrWhiteSpace(universeId))
            {
                return Api.GET<List<SamlIdentityProvider>>($"saml2/providers");
            }
            else
            {
                return Api.GET<List<SamlIdentityProvider>>($"saml2/providers?universeId={universeId}");
            }
        }

        public async Task Initialize(string universeId)
        {
            // An empty or null id makes no request and leaves Universe unchanged.
            if(string.IsNullOrEmpty(universeId))
            {
                return;
            }
            await UpdateCurrentUniverse(universeId).ConfigureAwait(false);

        }

        public Task< CloudResult<Universe>>GetUniverse(string universeId)
        {
            return Api.GET<Universe>($"universes/{universeId}");

        }
        private async Task UpdateCurrentUniverse(string universeId)
        {
            var universeResult = await GetUniverse(universeId).ConfigureAwait(false);
            // A failed lookup keeps whatever Universe held before, so a bad id does not clear an
            // earlier valid one.
            if (universeResult.IsOK)
            {
                Universe = universeResult.Entity;
                UniLog.Log($"Valid universe found: {Universe.Id}, universe name: {Universe.Name}");
            }
            else
            {
                UniLog.Log($"Invalid Universe found, it will not be used: {universeId}, {universeResult.State}");
            }
        }
    }
}
