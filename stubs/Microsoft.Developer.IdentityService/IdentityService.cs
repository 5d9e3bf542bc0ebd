// Stand-in for Visual Studio's account store (Microsoft.Developer.IdentityService), which only the
// IDE holds. A plain in-memory store that starts empty, so the editor-account sign-in finds no
// account and offers to add one; inside Visual Studio the real assembly loads instead.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Developer.IdentityService.AccountProvider;
using Microsoft.Developer.IdentityService.StorageService;

namespace Microsoft.Developer.IdentityService
{
    /// <summary>
    /// Mirrors the IDE's account types around an empty store. AccountManager.Instance hands out a
    /// single InMemoryStorageServiceClient, whose account list is always empty, and a provider
    /// lookup that always gives null.
    /// </summary>
    public class AccountDisplayInfo
    {
        public string UserName { get; }
    }

    public class Account
    {
        public string UniqueId { get; }

        public Guid ProviderId { get; }

        public AccountDisplayInfo DisplayInfo { get; }

        public IDictionary<string, string> Properties { get; }
    }

    public static class AccountExtensions
    {
        public static bool IsGithubAccount(this Account account) => account.ProviderId == GithubAccountProviderAccountProperties.AccountProviderIdentifier;
    }

    public sealed class AccountManager
    {
        private readonly InMemoryStorageServiceClient _store = new InMemoryStorageServiceClient();

        public static AccountManager Instance { get; } = new AccountManager();

        public Task<IStorageServiceClient> GetStoreAsync() => Task.FromResult<IStorageServiceClient>(_store);

        /// <summary>
        /// No account provider is installed here, so no token can be acquired.
        /// </summary>
        public Task<object> GetProviderAsync(Account account) => Task.FromResult<object>(null);
    }

    /// <summary>
    /// Nothing adds accounts here, so the store stays empty and never changes.
    /// </summary>
    internal class InMemoryStorageServiceClient : IFilteringStorageServiceClient
    {
        /// <summary>
        /// Handlers are discarded, so StoreChanged never fires in this stub, whereas the IDE's
        /// store raises it when accounts are added, removed or modified.
        /// </summary>
        public event EventHandler<AccountStoreChangedEventArgs> StoreChanged
        {
            add { }
            remove { }
        }

        public Collection<Guid> EnabledProviders { get; set; } = new Collection<Guid>();

        public Task<IEnumerable<Account>> GetAllAccountsAsync() => Task.FromResult(Enumerable.Empty<Account>());

        public Task UpdateStateAsync(Account account, bool isValid) => Task.CompletedTask;
    }
}

namespace Microsoft.Developer.IdentityService.AccountProvider
{
    public static class GithubAccountProviderAccountProperties
    {
        public static readonly Guid AccountProviderIdentifier = new Guid("8C8F2E12-1E25-4A4F-9C9B-0E3F4C2B6A11");

        private const string ScopesProperty = "Scopes";

        public static bool TryGetScopes(Account account, out string[] scopes)
        {
            scopes = account.Properties.TryGetValue(ScopesProperty, out var value) ? value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries) : null;
            return scopes != null;
        }
    }

    public interface IGithubAccountProviderClient
    {
        Task<string> AcquireTokenFromCredentialStoreAsync(Account account);
    }
}

namespace Microsoft.Developer.IdentityService.StorageService
{
    public class AccountStoreChangedEventArgs : EventArgs
    {
        public Account[] AddedAccounts { get; }

        public Account[] RemovedAccounts { get; }

        public Account[] ModifiedAccounts { get; }
    }

    public interface IStorageServiceClient
    {
        event EventHandler<AccountStoreChangedEventArgs> StoreChanged;

        Task<IEnumerable<Account>> GetAllAccountsAsync();

        Task UpdateStateAsync(Account account, bool isValid);
    }

    public interface IFilteringStorageServiceClient : IStorageServiceClient
    {
        Collection<Guid> EnabledProviders { get; set; }
    }
}
