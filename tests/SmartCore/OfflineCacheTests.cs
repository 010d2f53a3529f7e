/*
 * Tests the offline sign-in, which is served from a cached password and store list, and the
 * signature check applied to sign-in answers.
 */
using System;
using System.Collections.Generic;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Netstandard;
using Xunit;

namespace CalsaRo.Tests.SmartCore
{
    [Collection(SmartCoreDatabase.Name)]
    public class OfflineCacheTests : SmartCoreDatabase
    {
        [Fact]
        public void SignsInOfflineAgainstTheCachedHash()
        {
            var user = new User { Id = 7, UserGuid = Guid.NewGuid(), Username = "ann", Email = "ann@example.org", DefaultStoreId = 3, GroupCode = "demo" };
            var cache = new OfflineCache();
            cache.SaveSuccessfulLogin(user, new AuthResponse { Authenticated = true, UserId = 7 }, new List<Store> { new Store { Id = 3, Name = "High St" } }, "s3cret");
            // A second save for the same user replaces the cached password and store list. The
            // assertions below show only the newer password and both stores remain.
            cache.SaveSuccessfulLogin(user, new AuthResponse { Authenticated = true, UserId = 7 }, new List<Store> { new Store { Id = 3 }, new Store { Id = 4 } }, "n3w");

            var stores = new List<Store>();
            // stores is passed by ref and filled with the cached stores on success.
            var signedIn = cache.TryLogin("ann", "n3w", "demo", ref stores);

            // The returned user carries the saved id, default store and UserGuid, with StoreIds
            // taken from the latest store list.
            Assert.Equal(new[] { user.Id, user.DefaultStoreId }, new[] { signedIn.Id, signedIn.DefaultStoreId });
            Assert.Equal(user.UserGuid, signedIn.UserGuid);
            Assert.Equal(new List<int> { 3, 4 }, signedIn.StoreIds);
            Assert.Equal(2, stores.Count);
            // The old password fails, and so does the right password under a different group code;
            // both give null.
            Assert.Null(cache.TryLogin("ann", "s3cret", "demo", ref stores));
            Assert.Null(cache.TryLogin("ann", "n3w", "other", ref stores));
        }

        [Fact]
        public void SignInAnswerMustCarryItsSignature()
        {
            var answer = new AuthResponse { Authenticated = true, UserId = 7, Key = "k" };
            // Sign and VerifyAuthReponse work as a pair. Changing UserId after signing makes
            // verification fail, and a null answer is refused rather than throwing.
            answer.Signature = Security.Sign(answer);
            Assert.True(Security.VerifyAuthReponse(answer));

            answer.UserId = 8;
            Assert.False(Security.VerifyAuthReponse(answer));
            Assert.False(Security.VerifyAuthReponse(null));
        }
    }
}
