// Stand-in for the Microsoft Store's Windows.Services.Store (Windows-only), with only the members Licence.cs calls.
// There is no Store here: the licence it answers is always unpaid (a trial).
namespace Windows.Services.Store;

public sealed class StoreContext
{
    public static StoreContext GetDefault() => new();

#pragma warning disable CS0067 // the Store never changes its mind here
    public event Action<StoreContext, object>? OfflineLicensesChanged;
#pragma warning restore CS0067

    public Task<StoreAppLicense> GetAppLicenseAsync() => Task.FromResult(new StoreAppLicense());
}

public sealed class StoreAppLicense
{
    public bool IsTrial => true;
}
