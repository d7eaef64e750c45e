/*
 * Checks two behaviours of TalretecSentinelCertification: which EMS address its static constructor
 * picks from an option file, and whether its status code dictionary agrees with the
 * sntl_status_codes enum. Each address case loads the library again into a collectible load
 * context, so the static constructor runs again against the option file written just before it.
 * Parallel runs are turned off for the whole assembly because these tests change process-wide
 * state: environment variables, the current directory and the static EmsUrl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talretec.Tests
{
    /// <summary>
    /// EMS 주소 선택과 상태 코드 사전 테스트
    /// </summary>
    public class CertificationTests
    {
        private const string ProductionUrl = "https://licensing.example/ems/api/v5";
        private const string DevUrl = "https://licensing-dev.example/ems/api/v5";
        private const string OptionFormat = "<Root><Common><OptionInfo>{0}</OptionInfo></Common></Root>";

        /// <summary>
        /// 새 AssemblyLoadContext에 라이브러리를 읽어 정적 생성자가 고른 EmsUrl을 반환합니다.
        /// </summary>
        private static string LoadEmsUrl(string configHome, string optionXml)
        {
            // The option file is only ever written here, never removed, so each call sees the file
            // the previous call left unless it writes a new one.
            string optionFile = Path.Combine(configHome, @"TALRETEC\User\Common\120\optioninfo.xml");

            if (optionXml != null)
                File.WriteAllText(optionFile, optionXml);

            // A static constructor runs once per load context, so a fresh context is needed to
            // make it read the option file again.
            AssemblyLoadContext context = new AssemblyLoadContext("EmsUrl", isCollectible: true);

            try
            {
                Assembly library = context.LoadFromAssemblyPath(typeof(TalretecSentinelCertification).Assembly.Location);

                // The field is read by name through reflection because the type loaded in this
                // context is distinct from the compile-time TalretecSentinelCertification in the
                // default context.
                return (string)library.GetType("Talretec.TalretecSentinelCertification")!.GetField("EmsUrl")!.GetValue(null);
            }
            finally
            {
                context.Unload();
            }
        }

        [Fact]
        public void StaticConstructorPicksEmsUrlFromOptionFile()
        {
            string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string configHome = Directory.CreateTempSubdirectory().FullName;

            try
            {
                // The expected addresses depend on the library resolving its option file under
                // this variable, which points at the temporary directory.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);

                // The null case must come first: the directory is still empty, so no option file
                // exists yet, and every later case leaves its file behind.
                Assert.Equal(ProductionUrl, LoadEmsUrl(configHome, null));
                // Only value "1" selects the dev address; "0", a missing value attribute and a
                // missing OptionInfo element all fall back to production.
                Assert.Equal(DevUrl, LoadEmsUrl(configHome, string.Format(OptionFormat, "<EnableLicenseDev value=\"1\" />")));
                Assert.Equal(ProductionUrl, LoadEmsUrl(configHome, string.Format(OptionFormat, "<EnableLicenseDev value=\"0\" />")));
                Assert.Equal(ProductionUrl, LoadEmsUrl(configHome, string.Format(OptionFormat, "<EnableLicenseDev />")));
                Assert.Equal(ProductionUrl, LoadEmsUrl(configHome, "<Root><Common /></Root>"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
                Directory.Delete(configHome, true);
            }
        }

        [Fact]
        public void StatusCodeDictionaryNamesMatchEnum()
        {
            Dictionary<int, Tuple<string, string>> dict = new TalretecSentinelCertification().sntl_status_code_dict;

            Assert.Equal(266, dict.Count);

            foreach (KeyValuePair<int, Tuple<string, string>> entry in dict)
            {
                TalretecSentinelCertification.sntl_status_codes code;

                // Item1 must parse as an enum member name, and that member's numeric value must
                // equal the dictionary key.
                Assert.True(Enum.TryParse(entry.Value.Item1, out code), entry.Value.Item1);
                Assert.Equal(entry.Key, (int)code);
            }
        }
    }
}
