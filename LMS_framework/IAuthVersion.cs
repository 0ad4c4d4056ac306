/*
 * Every member returns an int status code, either alone or as the first item of a tuple whose
 * second item is a string. Only IsOffline and Handshake are synchronous; the rest return tasks.
 * Per-licence calls are keyed by a Guid, while ReleaseAllAsync and IsPotentialOrphanedAsync take
 * an int feature instead.
 */
using System;
using System.Threading.Tasks;

namespace LMS_framework
{
    public interface IAuthVersion
    {
        int IsOffline();
        (int, string) Handshake(string pass);

        Task<int> InitializeAsync();
        Task<(int, string)> GetTokenAsync();
        Task<int> LogoutAsync();
        Task<int> ClearTokenAsync();

        Task<int> ActivateAsync(Guid uuid);
        Task<int> IsActivatedAsync(Guid uuid);

        Task<int> PauseAsync(Guid uuid, int pause);
        Task<int> IsPausedAsync(Guid uuid);

        Task<int> CheckoutAsync(Guid uuid);
        Task<int> ReleaseAsync(Guid uuid);
        Task<int> ReleaseAllAsync(int feature);

        Task<(int, string)> GetLicenceExpiryTimeAsync(Guid uuid);

        Task<(int, string)> GetAvailableLicensesAsyncV3();
        Task<(int, string)> GetAllLicensesAsyncV3();
        Task<(int, string)> GetCheckedoutLicensesAsyncV3();

        Task<int> IsPotentialOrphanedAsync(int feature);

        // Gets the support e-mail address.
        Task<(int, string)> GetSupportEmailAsync();
        Task<(int, string)> GetEmailAsync();
        Task<(int, string)> GetCompanyAsync();
        Task<(int, string)> GetFullNameAsync();
        Task<(int, string)> GetGracePeriodAsync(Guid uuid);
    }
}
