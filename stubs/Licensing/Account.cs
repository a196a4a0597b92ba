// Stand-in for the maker's licensing library (PluginUtils.Account, PluginUtils.Licensing and
// SharedLicensing): the sign-up data, the machine fingerprint and the saved licence's values. The
// library can't be had here.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PluginUtils.Account
{
    public class DataEntry
    {
        public string FullName { get; set; }

        public string Company { get; set; }

        public string Email { get; set; }

        /// <summary>True only for a well-formed email address: name@domain.tld, no spaces.</summary>
        public bool Successful() => Email != null && Regex.IsMatch(Email, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
    }
}

namespace PluginUtils.Licensing
{
    public static class FingerPrintCreator
    {
        /// <summary>A hash of the email and this machine's name.</summary>
        public static string Create(string email) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email + "|" + Environment.MachineName)));
    }
}

namespace SharedLicensing
{
    /// <summary>A licence's values as the sign-up gives them; the flags and the count are kept as given.</summary>
    public class Input
    {
        public Input(string email, string fingerPrint, DateTime start, DateTime lastCheck, string fullName,
            bool flag1, bool flag2, string product, int count)
        {
            Email = email;
            FingerPrint = fingerPrint;
            Start = start;
            LastCheck = lastCheck;
            FullName = fullName;
            Flag1 = flag1;
            Flag2 = flag2;
            Product = product;
            Count = count;
        }

        public string Email { get; }
        public string FingerPrint { get; }
        public DateTime Start { get; }
        public DateTime LastCheck { get; }
        public string FullName { get; }
        public bool Flag1 { get; }
        public bool Flag2 { get; }
        public string Product { get; }
        public int Count { get; }
    }
}
