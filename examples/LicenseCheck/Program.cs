/*
 * Runs a license check from five command-line arguments: it points the static EMS address at the
 * first argument, initializes a certification instance, prints its lock code, then checks the
 * license file, feature and version. Any nonzero status prints the remaining activations for the
 * product key and tries to register that key with the lock code and lock selection.
 */
using System;
using System.Net.Http;
using Talretec;

namespace LicenseCheck
{
    /// <summary>
    /// TALRETEC 제품이 시작할 때 밟는 라이선스 단계 예제
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: LicenseCheck <EMS URL> <license file> <feature> <version> <product key>");
                return;
            }

            // Prints the address held before the first argument overwrites it.
            Console.WriteLine($"EMS address picked: {TalretecSentinelCertification.EmsUrl}");
            TalretecSentinelCertification.EmsUrl = args[0];

            TalretecSentinelCertification certification = new TalretecSentinelCertification();
            certification.InitLicense();

            string lockCode = certification.GetLockCode();
            Console.WriteLine($"Lock code: {lockCode}");

            Int32 remainTime;
            Int32 status = certification.CheckLicense(args[1], args[2], args[3], "", out remainTime);
            Tuple<string, string> name;
            // An unknown status leaves name null, so the null-conditional reads print empty text.
            certification.sntl_status_code_dict.TryGetValue(status, out name);
            Console.WriteLine($"License check: {status} {name?.Item1}: {name?.Item2} Remaining time: {remainTime}");

            if (status != 0)
            {
                Console.WriteLine($"Activations left: {TalretecSentinelCertification.RemainingActivationCount(args[4])}");

                try
                {
                    string licenseKey = TalretecSentinelCertification.RegisterLicense(args[4], lockCode, certification.GetLockSelect());
                    Console.WriteLine($"License key: {licenseKey}");
                }
                catch (HttpRequestException e)
                {
                    // Only HttpRequestException is caught; other failures end the program.
                    Console.WriteLine($"Registration refused: {e.Message}");
                }
            }
        }
    }
}
