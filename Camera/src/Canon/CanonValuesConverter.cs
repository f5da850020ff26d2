/*
 * Turns the camera's numeric property codes into display text, and property ids and lens-drive
 * steps into names and numbers. The constructor fills six lookup tables, for Tv, Av, ISO, white
 * balance, mode and image quality. GetStringValue picks one of these tables by property id and
 * looks the code up, falling back to "Unknown" when nothing matches. GetPropertyString gives a
 * name for a property id, and GetDriveLensValue turns a DriveLensDistance into a numeric step
 * value. ConvertImageQuality tries the image quality table first and otherwise builds a label from
 * the code's bytes. Every table has to exist before a lookup, and the constructor builds them all
 * up front.
 */
using System;
using System.Collections.Generic;
using EDSDKLib;

namespace Camera.Canon
{
    /// <summary>
    /// Maps raw camera property codes to display labels; several neighbouring codes can share one
    /// label, such as 20 and 21 both showing 20".
    /// </summary>
    public class CanonValuesConverter
    {
        /// <summary>
        /// with key 0xFFFFFFFF : invalid value
        /// </summary>
        public Dictionary<uint, string> Tv { get; private set; }
        /// <summary>
        /// Av and ISO store lowercase "unknown" under key 0xFFFFFFFF, while GetStringValue returns
        /// "Unknown" for a code missing from the table. Callers comparing labels meet both
        /// spellings.
        /// </summary>
        public Dictionary<uint, string> Av { get; private set; }
        /// <summary>
        /// with key 0 : "Auto"
        /// with key 0xFFFFFFFF : invalid value
        /// </summary>
        public Dictionary<uint, string> ISO { get; private set; }
        /// <summary>
        /// Each table has a private setter, so only the Init methods replace it. The Dictionary
        /// itself is handed out as it is, though, and callers can still add or change entries.
        /// </summary>
        public Dictionary<uint, string> WB { get; private set; }
        public Dictionary<uint, string> Mode { get; private set; }
        /// <summary>
        /// Replaced whenever InitImageQualityValues runs. ConvertImageQuality reads this table
        /// before it turns to the byte logic.
        /// </summary>
        public Dictionary<uint, string> ImageQuality { get; private set; }


        /// <summary>
        /// Keys are the camera's Tv codes; seconds are written with a double quote, so 43 shows 3"2
        /// for 3.2 seconds.
        /// </summary>
        private void InitTvValues()
        {
            // Keys rise as the exposure gets shorter, from 16 for 30 seconds to 160 for 1/8000,
            // with 12 for Bulb. Several keys share a label: 28 and 29 both give 10 seconds, so a
            // label cannot be turned back into a single key. The collection initializer calls Add,
            // so listing the same key twice throws when the converter is built.
            Tv = new Dictionary<uint, string>()
                        {
                            {12, "Bulb"},
                            {16, "30\""},
                            {19, "25\""},
                            {20, "20\""},
                            {21, "20\""},
                            {24, "15\""},
                            {27, "13\""},
                            {28, "10\""},
                            {29, "10\""},
                            {32, "8\""},
                            {35, "6\""},
                            {36, "6\""},
                            {37, "5\""},
                            {40, "4\""},
                            {43, "3\"2"},
                            {44, "3\""},
                            {45, "2\"5"},
                            {48, "2\""},
                            {51, "1\"6"},
                            {52, "1\"5"},
                            {53, "1\"3"},
                            {56, "1\""},
                            {59, "0\"8"},
                            {60, "0\"7"},
                            {61, "0\"6"},
                            {64, "0\"5"},
                            {67, "0\"4"},
                            {68, "0\"3"},
                            {69, "0\"3"},
                            {72, "1/4"},
                            {75, "1/5"},
                            {76, "1/6"},
                            {77, "1/6"},
                            {80, "1/8"},
                            {83, "1/10"},
                            {84, "1/10"},
                            {85, "1/13"},
                            {88, "1/15"},
                            {91, "1/20"},
                            {92, "1/20"},
                            {93, "1/25"},
                            {96, "1/30"},
                            {99, "1/40"},
                            {100, "1/45"},
                            {101, "1/50"},
                            {104, "1/60"},
                            {107, "1/80"},
                            {108, "1/90"},
                            {109, "1/100"},
                            {112, "1/125"},
                            {115, "1/160"},
                            {116, "1/180"},
                            {117, "1/200"},
                            {120, "1/250"},
                            {123, "1/320"},
                            {124, "1/350"},
                            {125, "1/400"},
                            {128, "1/500"},
                            {131, "1/640"},
                            {132, "1/750"},
                            {133, "1/800"},
                            {136, "1/1000"},
                            {139, "1/1250"},
                            {140, "1/1500"},
                            {141, "1/1600"},
                            {144, "1/2000"},
                            {147, "1/2500"},
                            {148, "1/3000"},
                            {149, "1/3200"},
                            {152, "1/4000"},
                            {155, "1/5000"},
                            {156, "1/6000"},
                            {157, "1/6400"},
                            {160, "1/8000"},
                            {0xFFFFFFFF, "Unknown"}
                        };
        }
        /// <summary>
        /// Keys are the camera's Av codes; labels are f-numbers as shown to the user.
        /// </summary>
        private void InitAvValues()
        {
            // Keys rise with the f-number, from 8 for 1 to 112 for 91, and key 0 shows as "00". As
            // in the Tv table, neighbouring keys can share a label: 12 and 13 both give 1.2.
            Av = new Dictionary<uint, string>()
                        {
                            {0, "00"},
                            {8, "1" },
                            {11, "1.1" },
                            {12, "1.2"},
                            {13, "1.2"},
                            {16, "1.4"},
                            {19, "1.6"},
                            {20, "1.8"},
                            {21, "1.8"},
                            {24, "2"},
                            {27, "2.2"},
                            {28, "2.5"},
                            {29, "2.5"},
                            {32, "2.8"},
                            {35, "3.2"},
                            {36, "3.5"},
                            {37, "3.5"},
                            {40, "4"},
                            {43, "4.5"},
                            {44, "4.5"},
                            {45, "5.0"},
                            {48, "5.6"},
                            {51, "6.3"},
                            {52, "6.7"},
                            {53, "7.1"},
                            {56, "8"},
                            {59, "9"},
                            {60, "9.5"},
                            {61, "10"},
                            {64, "11"},
                            {67, "13"},
                            {68, "13"},
                            {69, "14"},
                            {72, "16"},
                            {75, "18"},
                            {76, "19"},
                            {77, "20"},
                            {80, "22"},
                            {83, "25"},
                            {84, "27"},
                            {85, "29"},
                            {88, "32"},
                            {91, "36"},
                            {92, "38"},
                            {93, "40"},
                            {96, "45"},
                            {99, "51"},
                            {100, "54"},
                            {101, "57"},
                            {104, "64"},
                            {107, "72"},
                            {108, "76"},
                            {109, "80"},
                            {112, "91"},
                            {0xFFFFFFFF, "unknown"}
                        };
        }
        /// <summary>
        /// Key 0 is Auto, and larger keys give higher ISO values.
        /// </summary>
        private void InitISOValues()
        {
            // Each doubling of ISO adds 8 to the key: 72, 80 and 88 give 100, 200 and 400. Keys in
            // between hold the values between those doublings, such as 75 for 125.
            ISO = new Dictionary<uint, string>()
                        {
                            {0, "Auto"},
                            {40, "6"},
                            {48, "12"},
                            {56, "25"},
                            {64, "50"},
                            {72, "100"},
                            {75, "125"},
                            {77, "160"},
                            {80, "200"},
                            {83, "250"},
                            {85, "320"},
                            {88, "400"},
                            {91, "500"},
                            {93, "640"},
                            {96, "800"},
                            {99, "1000"},
                            {101, "1250"},
                            {104, "1600"},
                            {107, "2000"},
                            {109, "2500"},
                            {112, "3200"},
                            {115, "4000"},
                            {117, "5000"},
                            {120, "6400"},
                            {123, "8000"},
                            {125, "10000"},
                            {128, "12800"},
                            {131, "16000"},
                            {133, "20000"},
                            {136, "25600"},
                            {139, "32000"},
                            {141, "40000"},
                            {144, "51200"},
                            {152, "102400"},
                            {0xFFFFFFFF, "unknown"}
                        };
        }
        /// <summary>
        /// Key 6 shows as Custom, which GetPreset in the view model relies on to save white balance
        /// coefficients. Codes missing from the list above show as Unknown through GetStringValue.
        /// </summary>
        private void InitWBValues()
        {/*
          kEdsWhiteBalance_Auto            = 0,
          kEdsWhiteBalance_Daylight        = 1,
          kEdsWhiteBalance_Cloudy          = 2,
          kEdsWhiteBalance_Tangsten        = 3,
          kEdsWhiteBalance_Fluorescent     = 4,
          kEdsWhiteBalance_Strobe          = 5,
          kEdsWhiteBalance_WhitePaper      = 6,
          kEdsWhiteBalance_Shadow          = 8,
          kEdsWhiteBalance_ColorTemp       = 9,
          kEdsWhiteBalance_PCSet1          = 10,
          kEdsWhiteBalance_PCSet2          = 11,
          kEdsWhiteBalance_PCSet3          = 12,
          kEdsWhiteBalance_WhitePaper2     = 15,
          kEdsWhiteBalance_WhitePaper3     = 16,
          kEdsWhiteBalance_WhitePaper4     = 18,
          kEdsWhiteBalance_WhitePaper5     = 19,
          kEdsWhiteBalance_PCSet4          = 20,
          kEdsWhiteBalance_PCSet5          = 21,
          kEdsWhiteBalance_Click           = 0xFFFFFFFF,
          kEdsWhiteBalance_Set             = 0xFFFFFFFE
           */
            WB = new Dictionary<uint, string>()
                        {
                            {0, "Auto"},
                            {1, "Daylight"},
                            {2, "Cloudy"},
                            {3, "Tungsten"},
                            {4, "Fluorescent"},
                            {5, "Flash"},
                            {6, "Custom"},
                            {8, "Shade"},
                            {9, "ColorTemp"},
                            {10, "PCSet1"},
                            {11, "PCSet2"},
                            {12, "PCSet3"},
                            {20, "PCSet4"},
                            {21, "PCSet5"},
                            {0xFFFFFFFF, "Click"},
                            {0xFFFFFFFE, "Pasted"}
                        };
        }
        /// <summary>
        /// Public and also called by the constructor, so calling it again replaces the table with a
        /// fresh one.
        /// </summary>
        public void InitImageQualityValues()
        {
            // Keys are whole codes that must match exactly. Several codes share a label, such as
            // 3080207 and 6557455 both showing "RAW", and the spelling differs between groups
            // ("Large Fine" beside "Large/Fine"). Labels are therefore not unique keys back to
            // codes.
            ImageQuality = new Dictionary<uint, string>()
                        {
                            {2359315, "RAW + Large Fine"},
                            {2359571, "RAW + Middle Fine"},
                            {2359827, "RAW + Small Fine"},
                            {2359314, "RAW + Large Normal"},
                            {2359570, "RAW + Middle Normal"},
                            {2359826, "RAW + Small Normal"},
                            
                            {1245184, "Large Fine"},
                            {18022400, "Middle Fine"},
                            {34799616, "Small Fine"},
                            {1179648, "Large Normal"},
                            {17956864, "Middle Normal"},
                            {34734080, "Small Normal"},
                            {3080207, "RAW"},
                            {3080223, "RAW + Large"},
                            {3081503, "RAW + Middle1"},
                            {3081759, "RAW + Middle2"},
                            {3080735, "RAW + Small"},
                            {2031631, "Large"},
                            {85917711, "Middle1"},
                            {102694927, "Middle2"},
                            {35586063, "Small"},
                            {6557455, "RAW"},
                            {6553619, "RAW + Large/Fine"},
                            {6553875, "RAW + Middle/Fine"},
                            {6554131, "RAW + Small/Fine"},
                            {6553618, "RAW + Large/Normal"},
                            {6553874, "RAW + Middle/Normal"},
                            {6554130, "RAW + Small/Normal"},
                            {6553616, "RAW + Large"},
                            {6554896, "RAW + Middle1"},
                            {6555152, "RAW + Middle2"},
                            {6554128, "RAW + Small"},
                            
                            {23334671, "sRAW1"},
                            {23330835, "sRAW1 + Large/Fine"},
                            {23331091, "sRAW1 + Middle/Fine"},
                            {23331347, "sRAW1 + Small/Fine"},
                            {23330834, "sRAW1 + Large/Normal"},
                            {23331090, "sRAW1 + Middle/Normal"},
                            {23331346, "sRAW1 + Small/Normal"},
                            {23330832, "Middle Raw + Large"},
                            {23332112, "Middle Raw + Middle1"},
                            {23332368, "Middle Raw + Middle2"},
                            {23331344, "Middle Raw + Small"},
                            
                            {40111887, "sRAW2"},
                            {40108051, "sRAW2 + Large/Fine"},
                            {40108307, "sRAW2 + Middle/Fine"},
                            {40108563, "sRAW2 + Small/Fine"},
                            {40108050, "sRAW2 + Large/Normal"},
                            {40108306, "sRAW2 + MiddleNormal"},
                            {40108562, "sRAW2 + Small/Normal"},
                            {40108048, "Small RAW + Large"},
                            {40109328, "Small RAW + Middle1"},
                            {40109584, "Small RAW + Middle2"},
                            {40108560, "Small RAW + Small"},
                            
                            {1310479, "Large/Fine"},
                            {1244943, "Large/Normal"},
                            {18087695, "Middle/Fine"},
                            {18022159, "Middle/Normal"},
                            {34864911, "Small/Fine"},
                            {34799375, "Small/Normal"},
                            {1052431, "Large"},
                            {84938511, "Middle1"},
                            {101715727, "Middle2"},
                            {34606863, "Small"}
                        };
        }
        private void InitModeValues()
        {
            // Codes 16 to 18 have no entry, so GetStringValue shows them as "Unknown". "Custom"
            // here is a separate label from the white balance "Custom" that GetPreset checks.
            Mode = new Dictionary<uint, string>()
                        {
                            { 0, "Program" },
                            { 1, "Tv" },
                            { 2, "Av" },
                            { 3, "Manual" },
                            { 4, "Bulb" },
                            { 5, "A_DEP" },
                            { 6, "DEP" },
                            { 7, "Custom" },
                            { 8, "Lock" },
                            { 9, "Auto" },
                            { 10, "NightPortrait" },
                            { 11, "Sports" },
                            { 12, "Portrait" },
                            { 13, "Landscape" },
                            { 14, "Closeup" },
                            { 15, "FlashOff" },
                            { 19, "CreativeAuto" },
                            { 20, "Movie" },
                            { 21, "PhotoInMovie" }
                        };
        }
        /// <summary>
        /// Fallback for codes missing from the table: each byte pair describes one image, with byte
        /// 3 or 1 as size and the high and low nibbles of byte 2 or 0 as type and compression. For
        /// example 0x00130000 gives Large/Fine+Large.
        /// </summary>
        private string ConvertImageQuality(uint value)
        {
            // A table hit returns the stored label straight away; only unlisted codes reach the
            // byte logic below.
            if (ImageQuality.ContainsKey(value)) return ImageQuality[value];
            // BitConverter returns the bytes in the machine's order. On little-endian machines
            // that puts the least significant byte at index 0, so val[3] is the top byte.
            byte[] val = BitConverter.GetBytes(value);
            // Index 0 describes the image from the upper two bytes, and index 1 the image from the
            // lower two bytes.
            int[] size = new[] { 0, 0 };
            int[] type = new[] { 0, 0 };
            int[] comp = new[] { 0, 0 };
            // The cases for -1 can never match, since bytes and nibbles here range from 0 upward.
            size[0] = val[3];
            // The high nibble becomes the type, so byte 0x23 gives type 2.
            type[0] = (val[2] >> 4);
            // Shifting left, masking to a byte and shifting back keeps only the low nibble: 0x23
            // becomes 0x230, then 0x30, then 3.
            comp[0] = ((val[2] << 4) & 0xFF) >> 4;
            size[1] = val[1];
            type[1] = (val[0] >> 4);
            comp[1] = ((val[0] << 4) & 0xFF) >> 4;
            // Trace for 0x01230000: the upper bytes give "Middle", "/Fine" and " RAW", then "+" is
            // added, and the zero lower bytes give "Large". The result is "Middle/Fine RAW+Large".
            string result = "";
            // The first image, from the high bytes, is written first, and "+" separates it from
            // the second.
            for (int i = 0; i <= 1; i++)
            {
                // Sizes 3, 4 and anything above 6 add nothing, so that part of the label can come
                // out empty.
                switch (size[i])
                {
                    case 0:
                        result += "Large";
                        break;
                    case 1:
                        result += "Middle";
                        break;
                    case 2:
                        result += "Small";
                        break;
                    case 5:
                        result += "Middle1";
                        break;
                    case 6:
                        result += "Middle2";
                        break;
                    case -1:
                        result += " ";
                        break;
                }
                // Compression 4, and the values 0, 1 and anything above 5, add no suffix.
                switch (comp[i])
                {
                    case 2:
                        result += "/Normal";
                        break;
                    case 3:
                        result += "/Fine";
                        break;
                    case 4:
                        break;
                    case 5:
                        result += "/SuperFine";
                        break;
                    case -1:
                        break;
                }
                // Types 2, 4 and 6 all append " RAW"; 0, 1 and every other type add nothing.
                switch (type[i])
                {
                    case 0:
                        break;
                    case 1:
                        break;
                    case 2:
                        result += " RAW";
                        break;
                    case 4:
                        result += " RAW";
                        break;
                    case 6:
                        result += " RAW";
                        break;
                }
                // The separator is added after the first part even when the second part adds no
                // text. In that case the label ends in "+".
                if (i == 0)
                    result += "+";
            }
            return result;
        }

        /// <summary>
        /// Each Init method builds its own table, so the order of these calls does not matter. All
        /// of them must run before any lookup, because a table left null would throw in
        /// GetStringValue.
        /// </summary>
        public CanonValuesConverter()
        {
            InitTvValues();
            InitAvValues();
            InitISOValues();
            InitModeValues();
            InitWBValues();
            InitImageQualityValues();
        }
        /// <summary>
        /// Near steps use 1 to 3 and far steps set bit 0x8000 on the same levels; unknown values
        /// give 0.
        /// </summary>
        public uint GetDriveLensValue(DriveLensDistance distance)
        {
            // FarMiddle returns 0x8002: the near level 2 with bit 0x8000 set, or 32770 in decimal.
            switch (distance)
            {
                case DriveLensDistance.NearHigh:
                    return 3;
                case DriveLensDistance.NearMiddle:
                    return 2;
                case DriveLensDistance.NearLow:
                    return 1;
                case DriveLensDistance.FarLow:
                    return 0x8001;
                case DriveLensDistance.FarMiddle:
                    return 0x8002;
                case DriveLensDistance.FarHigh:
                    return 0x8003;
                // Any value outside the six named distances, including other integers cast to the
                // enum, returns 0.
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Returns null for unknown ids, so callers must check before using the name.
        /// </summary>
        public string GetPropertyString(uint prop)
        {
            // The first names match the Camera members the view model uses (Exposure, Aperture,
            // WhiteBalance, ISOSpeed, ImageQuality, Mode, ColorTemperature, DoFPreview). The zoom
            // ids map to LiveViewZoom and EvFZoomPosition.
            switch (prop)
            {
                case EDSDK.PropID_Tv: return "Exposure";
                case EDSDK.PropID_Av: return "Aperture";
                case EDSDK.PropID_WhiteBalance: return "WhiteBalance";
                case EDSDK.PropID_ISOSpeed: return "ISOSpeed";
                case EDSDK.PropID_ImageQuality: return "ImageQuality";
                case EDSDK.PropID_AEModeSelect: return "Mode";
                case EDSDK.PropID_Evf_Zoom: return "LiveViewZoom";
                case EDSDK.PropID_Evf_DepthOfFieldPreview: return "DoFPreview";
                case EDSDK.PropID_ColorTemperature: return "ColorTemperature";
                case EDSDK.PropID_Evf_ZoomPosition: return "EvFZoomPosition";
                default: 
                        return null;
            }
        }
        /// <summary>
        /// Unmapped properties or codes give "Unknown"; color temperature is shown as its number,
        /// for example 5200 gives "5200".
        /// </summary>
        public string GetStringValue(uint in_prop, uint value)
        {
            // Starting from "Unknown" means a code missing from its table keeps this label. The
            // tables' own 0xFFFFFFFF entries return their stored text instead.
            string val = "Unknown";
            switch (in_prop)
            {
                // Each case checks ContainsKey before indexing, so an unlisted code never throws
                // KeyNotFoundException and simply keeps the default.
                case EDSDK.PropID_Tv:
                    if (Tv.ContainsKey(value))
                        val = Tv[value];
                    break;
                case EDSDK.PropID_Av:
                    if (Av.ContainsKey(value))
                        val = Av[value];
                    break;
                case EDSDK.PropID_WhiteBalance:
                    if (WB.ContainsKey(value))
                        val = WB[value];
                    break;
                case EDSDK.PropID_ISOSpeed:
                    if (ISO.ContainsKey(value))
                        val = ISO[value];
                    break;
                // Only an exact table entry gives a label here; any other image quality code
                // returns "Unknown".
                case EDSDK.PropID_ImageQuality:
                    if (ImageQuality.ContainsKey(value))
                        val = ImageQuality[value];
                    break;
                case EDSDK.PropID_AEModeSelect:
                    if (Mode.ContainsKey(value))
                        val = Mode[value];
                    break;
                case EDSDK.PropID_ColorTemperature:
                    val = value.ToString();
                    break;
                // The live view ids that GetPropertyString names, such as LiveViewZoom and
                // DoFPreview, have no text table and end up here as "Unknown".
                default:
                    val = "Unknown";
                    break;
            }
            return val;
        }
    }
}
