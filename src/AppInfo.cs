using System;

namespace VfcNxt
{
    internal static class AppInfo
    {
        public const string ShortName = "VFC NXT";
        public const string ProductName = "VFC NXT - Video File Converter";
        /// <summary>
        /// Being const, this value is copied into each place that reads it at compile time, so
        /// changing it takes a rebuild of that code.
        /// </summary>
        public const string Version = "1.0.0";
        public const string Tagline = "Portable video conversion and batch processing";

        /// <summary>
        /// The legal and contact details are plain text with no validation or formatting applied.
        /// </summary>
        public const string Company = "WELRIVIA ICT Support";
        public const string CompanyLegalName = "WELRIVIA ICT Support – Computer and network services";
        public const string BrandName = "WELRIVIA I.C.T. – Advanced Solutions";
        public const string Manager = "Alex Sample";
        public const string VatNumber = "000000000";
        public const string TaxOffice = "KEFODE Attikis";
        public const string GemiNumber = "00000000000";
        public const string AthensAddress = "1 Sample Street, 000 00 Sampletown, Greece";
        public const string CorfuAddress = "2 Example Road, 000 00 Exampleville, Greece";
        public const string PhoneAthens = "+30 000 000 0000";
        public const string PhoneCorfu = "+30 00000 00000";
        public const string PhoneMobile = "+30 000 000 0001";
        public const string Email = "info@welrivia.example";
        public const string Website = "https://welrivia.example";

        public const string Copyright = "© 2026 WELRIVIA ICT Support. All rights reserved.";
        public const string FfmpegNotice = "Bundled FFmpeg 9.1 · GPLv3";
    }
}
