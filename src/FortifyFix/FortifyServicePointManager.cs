/*
 * Installs a process-wide server certificate validation callback on ServicePointManager by setting
 * its static property through reflection. A null func is replaced by a callback that accepts only
 * certificates with no policy errors, and only while bCallBack is true. The method returns false
 * only when the property is not found. The nested test installs that default callback.
 */
namespace FortifyFix;

public static class FortifyServicePointManager
{
    public static bool Set_Server_Certificate_Validation_Callback(System.Net.Security.RemoteCertificateValidationCallback? func = null, bool bCallBack = true)
    {
        var propertyInfo = typeof(System.Net.ServicePointManager).GetProperty("ServerCertificateValidationCallback", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);

        // A missing property gives false and leaves the current callback as it is.
        if (propertyInfo == null)
        {
            return false;
        }

        if (func == null)
        {
            func = (a, b, c, d) =>
            {
                // With bCallBack false every certificate is rejected; with true, only those with
                // SslPolicyErrors.None are accepted.
                return bCallBack && d == System.Net.Security.SslPolicyErrors.None;
            };
        }

        // The property is static, so this replaces any earlier callback for the whole process.
        propertyInfo.SetValue(null, (System.Net.Security.RemoteCertificateValidationCallback)func);
        return true;
    }

    internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            FortifyServicePointManager.Set_Server_Certificate_Validation_Callback(null);
        }
    }
}
