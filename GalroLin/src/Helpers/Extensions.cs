/*
 * Extension helpers for student, contact and address data that is matched and synced with SIMS
 * records, plus a few WPF, WebView2 and API-URL utilities. Address text is built in layers:
 * SplitHouseNumberAndName feeds MultiLineAddress, which feeds SingleLineAddress, while the
 * CollectionTo… and ToAddress helpers first pick or flatten one address record. IsValidUpn relies
 * on CalculateUpnCheckChar and GetAlphaForUpnNumber using the same 23-letter alphabet, so those
 * two tables must change together. ToApiUrl and ToSchoolDomain both read Session.ApiUrlPrefix and
 * Session.ApiUrlSuffix, and each undoes the other's wrapping. No method keeps state of its own
 * between calls.
 */
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using SIMS.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using static Common.Shared.SharedEnums;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Person = GalroLin.Models.App.Person;
using Student = GalroLin.Models.App.Student;
using MedicalCondition = GalroLin.Models.App.MedicalCondition;


namespace GalroLin.Helpers
{
    /// <summary>
    /// Static holder so that every method below can be called as an extension on its first
    /// parameter; the class has no fields.
    /// </summary>
    public static class Extensions
    {
        # region Sims

        /// <summary>
        /// Picks one address from the list and returns that record's own SingleLineAddress text. A
        /// null or empty list gives an empty string rather than null.
        /// </summary>
        public static string CollectionToSingleLineAddress(this List<PersonAddress> addresses)
        {
            if (addresses == null || !addresses.Any())
            {
                return string.Empty;
            }

            // Prefer the home address ("H"), then the work address ("W"), then the first one
            PersonAddress selectedAddress = addresses.FirstOrDefault(x => x.AddressType?.Code == "H");
            // Runs only when no entry has the home code. An entry whose AddressType is null cannot
            // match either code, so it can only be chosen by the final fallback.
            if (selectedAddress == null)
            {
                selectedAddress = addresses.FirstOrDefault(x => x.AddressType?.Code == "W");
            }
            if (selectedAddress == null)
            {
                selectedAddress = addresses.FirstOrDefault();
            }

            // The fallback returns the first element itself, which can be null when the list holds
            // a null entry, so that case is guarded here.
            return selectedAddress == null ? string.Empty : selectedAddress.SingleLineAddress;
        }

        /// <summary>
        /// Uses the same home, then work, then first-entry choice as CollectionToSingleLineAddress,
        /// but copies the chosen record's parts into a new SimsAddress instead of returning text. A
        /// null or empty list gives null.
        /// </summary>
        public static SimsAddress CollectionToAddressDetail(this List<PersonAddress> addresses)
        {
            if (addresses == null || !addresses.Any())
            {
                return null;
            }

            // Prefer the home address ("H"), then the work address ("W"), then the first one
            PersonAddress selectedAddress = addresses.FirstOrDefault(x => x.AddressType?.Code == "H");
            if (selectedAddress == null)
            {
                selectedAddress = addresses.FirstOrDefault(x => x.AddressType?.Code == "W");
            }
            if (selectedAddress == null)
            {
                selectedAddress = addresses.FirstOrDefault();
            }

            // Guards against a list whose first element is null when neither the home nor the work
            // code is present.
            if (selectedAddress == null)
            {
                return null;
            }

            // The country is copied as its Description text, and a missing Country gives a null
            // Country here. The chosen PersonAddress itself is not changed.
            return new SimsAddress
            {
                HouseName = selectedAddress.HouseName,
                HouseNumber = selectedAddress.HouseNumber,
                Apartment = selectedAddress.Apartment,
                Street = selectedAddress.Street,
                District = selectedAddress.District,
                Town = selectedAddress.Town,
                County = selectedAddress.County,
                Postcode = selectedAddress.Postcode,
                Country = selectedAddress.Country?.Description
            };
        }

        /// <summary>
        /// Prepares the WebView2 control with its own user data folder and turns off pinch and
        /// control zoom. A failure is logged and the whole setup is retried recursively. With the
        /// default of 3, the control gets at most three tries, and after the last failure the
        /// method returns without throwing, so callers must not assume CoreWebView2 is ready.
        /// </summary>
        public static async Task InitCoreWebView(this WebView2 webView, int attempts = 3)
        {
            try
            {
                string path = WindowHelpers.GetAppDataRoamingPath("Webview2");

                Log.Event($"WebView2 user data path: {path}");

                // The folder is hidden before the environment is created, so the browser profile
                // data written there stays out of the user's normal view.
                WindowHelpers.HideFolder(path);

                // The environment must exist before EnsureCoreWebView2Async, because that is how
                // the custom userDataFolder reaches the control.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(userDataFolder: path);

                await webView.EnsureCoreWebView2Async(environment);
                // CoreWebView2 is set only after the await above completes, so these settings can
                // be applied only at this point.
                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            }
            catch (Exception ex)
            {
                Log.All("Cannot ensure core WebView2", ex);

                // Each failure uses up one try before the recursive call. For example, 3 becomes 2
                // and then 1, and the third failure brings it to 0 and stops.
                attempts--;
                if (attempts == 0)
                {
                    return;
                }

                await webView.InitCoreWebView(attempts);
            }
        }

        /// <summary>
        /// Looks up an entry in the executing assembly's compiled "&lt;assembly&gt;.g.resources"
        /// resource set by key. Both keys pass through ToLowerTrim before they are compared, so
        /// case and surrounding spaces are ignored. Returns null when the resource set is missing,
        /// when no key matches or when reading fails.
        /// </summary>
        public static UnmanagedMemoryStream GetResourceStream(this string resName)
        {
            try
            {
                Assembly ass = Assembly.GetExecutingAssembly();
                string resName1 = ass.GetName().Name + ".g.resources";
                Stream stream = ass.GetManifestResourceStream(resName1);
                if (stream == null)
                {
                    return null;
                }

                // First throws when no entry matches, and the catch below turns that into a logged
                // null. The cast expects the entry's value to be an UnmanagedMemoryStream.
                return (UnmanagedMemoryStream)new ResourceReader(stream)
                    .OfType<DictionaryEntry>()
                    .First(x => (x.Key as string).ToLowerTrim() == resName.ToLowerTrim()).Value;
            }
            catch (Exception ex)
            {
                Log.All($"Cannot find resource {resName}", ex);
                return null;
            }
        }

        /// <summary>
        /// Splits a house field on spaces and treats the first word as the number only if it
        /// contains a digit; the rest, trimmed, becomes the name. For example, "12 Rose Cottage"
        /// gives number "12" and name "Rose Cottage", "12A" gives "12A" and "", and "Flat 3" gives
        /// number "" and name "Flat 3".
        /// </summary>
        public static void SplitHouseNumberAndName(this string houseName, out string number, out string name)
        {
            number = string.Empty;
            name = string.Empty;

            string[] houseTerms = houseName.Split(' ');

            if (houseTerms.Length > 0)
            {
                string firstTerm = houseTerms[0];
                bool hasNumber = firstTerm.Any(char.IsDigit);
                if (hasNumber)
                {
                    number = firstTerm;
                    // The name is taken from the original string after the number's length rather
                    // than by rejoining the split words, so inner spacing in the name is kept.
                    name = houseName.Substring(number.Length).Trim();
                }
                else
                {
                    name = houseName;
                }
            }
            else
            {
                bool hasNumber = houseName.Any(char.IsDigit);
                if (hasNumber)
                {
                    number = houseName;
                }
                else
                {
                    name = houseName;
                }
            }
        }

        /// <summary>
        /// Builds an address as ordered lines with blank parts left out: apartment, house name,
        /// house number with street, district, post town, county and postcode, then country. All
        /// fields are trimmed first and null is read as empty. The array always has 10 slots; any
        /// slot past the last written line stays null.
        /// </summary>
        public static string[] MultiLineAddress(this Person person)
        {
            string postcode = (person.Postcode ?? string.Empty).Trim();
            string houseName = (person.HouseName ?? string.Empty).Trim();
            string street = (person.Street ?? string.Empty).Trim();
            string postTown = (person.PostTown ?? string.Empty).Trim();
            string district = (person.District ?? string.Empty).Trim();
            string apartment = (person.Apartment ?? string.Empty).Trim();
            string county = (person.County ?? string.Empty).Trim();
            string country = (person.Country ?? string.Empty).Trim();

            // The house field may start with a number, and that number is moved onto the street
            // line. For example, house "12 Rose Cottage" with street "Mill Lane" gives the lines
            // "Rose Cottage" and "12 Mill Lane".
            houseName.SplitHouseNumberAndName(out string houseNumber, out string houseUnitName);

            // Starts at -1 so that each pre-increment writes the next part into slot 0, 1, 2 and
            // so on, with no gaps.
            int line = -1;
            string[] addressLines = new string[10];

            if ("" != apartment)
            {
                addressLines[++line] = apartment;
            }

            if ("" != houseUnitName)
            {
                addressLines[++line] = houseUnitName;
            }

            if ("" != houseNumber || "" != street)
            {
                line++;
                // When only one of the number and the street is present, that part alone forms the
                // line, so no stray space is left.
                addressLines[line] = ("" == houseNumber) ? street : houseNumber + " " + street;
            }

            if ("" != district)
            {
                addressLines[++line] = district;
            }

            if ("" != postTown)
            {
                addressLines[++line] = postTown;
            }

            if ("" != county)
            {
                addressLines[++line] = county;
            }

            if ("" != postcode)
            {
                addressLines[++line] = postcode;
            }

            // Country is written without a blank check, so the last used slot can be an empty
            // string. SingleLineAddress skips that slot.
            addressLines[++line] = country;
            return addressLines;
        }

        /// <summary>
        /// Joins the non-blank lines from MultiLineAddress with ", ". Both the null slots and the
        /// empty country slot are skipped, so no empty segments appear.
        /// </summary>
        public static string SingleLineAddress(this Person person)
        {
            string[] addressArray = person.MultiLineAddress();

            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < addressArray.Length; i++)
            {
                if (addressArray[i] != null && "" != addressArray[i].Trim())
                {
                    stringBuilder.AppendFormat("{0}, ", addressArray[i].Trim());
                }
            }

            string result = stringBuilder.ToString();
            // Each kept part ends with ", ", so the last separator is cut off. An address with no
            // parts gives an empty string.
            if (result.EndsWith(", "))
            {
                result = result.Substring(0, result.Length - 2);
            }

            return result;
        }

        /// <summary>
        /// Blank entries are dropped. For entries that differ only in case or surrounding spaces,
        /// only the first is kept.
        /// </summary>
        public static List<string> RemoveEmptyAndDuplicateInList(this List<string> values)
        {
            // result keeps the original values, while names holds their lower-cased, trimmed forms
            // and is used only for the duplicate check.
            List<string> result = new List<string>();
            List<string> names = new List<string>();

            if (values.IsEmpty())
            {
                return result;
            }

            foreach (var value in values)
            {
                if (!value.IsNullOrWhiteSpace() && !names.Contains(value.ToLowerTrim()))
                {
                    names.Add(value.ToLowerTrim());
                    result.Add(value);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps at most one entry per Date value, keeping the first seen. Null entries and entries
        /// without a Date are dropped, so a list of only undated entries gives an empty list.
        /// </summary>
        public static List<ProficiencyInEnglish> RemoveEmptyAndDuplicateInList(this List<ProficiencyInEnglish> proficiencyInEnglishes)
        {
            List<ProficiencyInEnglish> result = new List<ProficiencyInEnglish>();
            List<DateTime> dates = new List<DateTime>();

            if (proficiencyInEnglishes.IsEmpty())
            {
                return result;
            }

            foreach (var proficiencyInEnglish in proficiencyInEnglishes)
            {
                if (proficiencyInEnglish != null && proficiencyInEnglish.Date != null)
                {
                    // The duplicate test compares the full DateTime, time of day included, so two
                    // entries on the same day at different times are both kept.
                    if (!dates.Contains(proficiencyInEnglish.Date.Value))
                    {
                        dates.Add(proficiencyInEnglish.Date.Value);
                        result.Add(proficiencyInEnglish);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the first disability for each name, ignoring case and surrounding spaces. Null
        /// entries and entries with a blank Name are dropped.
        /// </summary>
        public static List<Disability> RemoveEmptyAndDuplicateInList(this List<Disability> disabilities)
        {
            List<Disability> result = new List<Disability>();
            List<string> names = new List<string>();

            if (disabilities.IsEmpty())
            {
                return result;
            }

            foreach (var disability in disabilities)
            {
                if (disability != null && !disability.Name.IsNullOrWhiteSpace() && !names.Contains(disability.Name.ToLowerTrim()))
                {
                    names.Add(disability.Name.ToLowerTrim());
                    result.Add(disability);
                }
            }

            return result;
        }

        /// <summary>
        /// Same rule as the disability overload, applied to medical conditions: the first entry per
        /// normalised Name is kept, and null or blank-named entries are dropped.
        /// </summary>
        public static List<MedicalCondition> RemoveEmptyAndDuplicateInList(this List<MedicalCondition> medicalConditions)
        {
            List<MedicalCondition> result = new List<MedicalCondition>();
            List<string> names = new List<string>();

            if (medicalConditions.IsEmpty())
            {
                return result;
            }

            foreach (var medicalCondition in medicalConditions)
            {
                if (medicalCondition != null && !medicalCondition.Name.IsNullOrWhiteSpace() && !names.Contains(medicalCondition.Name.ToLowerTrim()))
                {
                    names.Add(medicalCondition.Name.ToLowerTrim());
                    result.Add(medicalCondition);
                }
            }

            return result;
        }

        /// <summary>
        /// Joins the non-blank parts of a cohabit address with ", " separators, without the
        /// house-number merging that the Person helpers use.
        /// </summary>
        public static string CombineAddress(this CohabitAddress cohabitAddress)
        {
            string result = string.Empty;

            if (cohabitAddress.Apartment.IsNotNullOrWhiteSpace())
            {
                result += cohabitAddress.Apartment;
            }

            if (cohabitAddress.HouseName.IsNotNullOrWhiteSpace())
            {
                result += ", " + cohabitAddress.HouseName;
            }

            if (cohabitAddress.HouseNumber.IsNotNullOrWhiteSpace())
            {
                result += ", " + cohabitAddress.HouseNumber;
            }

            if (cohabitAddress.Street.IsNotNullOrWhiteSpace())
            {
                result += ((cohabitAddress.HouseNumber.IsNotNullOrWhiteSpace()) ? ", " : " ") + " " + cohabitAddress.Street;
            }

            if (cohabitAddress.District.IsNotNullOrWhiteSpace())
            {
                result += ", " + cohabitAddress.District;
            }

            if (cohabitAddress.PostTown.IsNotNullOrWhiteSpace())
            {
                result += ", " + cohabitAddress.PostTown;
            }

            if (cohabitAddress.County.IsNotNullOrWhiteSpace())
            {
                result += ", " + cohabitAddress.County;
            }

            if (cohabitAddress.Postcode.IsNotNullOrWhiteSpace())
            {
                result += ", " + cohabitAddress.Postcode;
            }

            if (cohabitAddress.Country.IsNotNullOrWhiteSpace())
            {
                result += ", " + cohabitAddress.Country;
            }

            // Parts after the first always add a leading ", ". If the apartment is blank, the text
            // starts with a comma, and these trims remove it. For example, only Street gives "
            // Street" and then "Street".
            result = result.Trim().Trim(',').Trim(); // removing any blank(s) in the beginning or ending of the string

            return result;
        }

        /// <summary>
        /// Calculates the check character value of the given UPN
        /// </summary>
        /// <param name="upn"></param>
        /// <returns>
        /// The value of the check character
        /// </returns>
        public static int CalculateUpnCheckChar(this string upn)
        {
            // Calculate the sum of some the digits, each taken in order from left to right and multiplied
            // by a number between 2 and 13 depending on its position in the sequence.
            // Convert any letters in the Pupil URN to number first
            int outcome = 0;

            // Reads the characters at positions 1 to 12, so position 0 (the check letter itself)
            // is never part of the sum. The string must be at least 13 characters long, or
            // Substring throws. IsValidUpn checks the length first.
            for (int unit = 1; unit < 13; unit++)
            {
                // First convert string to number
                int numericValue;
                // Digits map to themselves, and letters A to K repeat 0 to 9. The later letters
                // continue from 10 to 22, skipping I, O and S. Any other character, including
                // lower case, counts as 0.
                switch (upn.Substring(unit, 1))
                {
                    case "0": numericValue = 0; break;
                    case "1": numericValue = 1; break;
                    case "2": numericValue = 2; break;
                    case "3": numericValue = 3; break;
                    case "4": numericValue = 4; break;
                    case "5": numericValue = 5; break;
                    case "6": numericValue = 6; break;
                    case "7": numericValue = 7; break;
                    case "8": numericValue = 8; break;
                    case "9": numericValue = 9; break;
                    case "A": numericValue = 0; break;
                    case "B": numericValue = 1; break;
                    case "C": numericValue = 2; break;
                    case "D": numericValue = 3; break;
                    case "E": numericValue = 4; break;
                    case "F": numericValue = 5; break;
                    case "G": numericValue = 6; break;
                    case "H": numericValue = 7; break;
                    case "J": numericValue = 8; break;
                    case "K": numericValue = 9; break;
                    case "L": numericValue = 10; break;
                    case "M": numericValue = 11; break;
                    case "N": numericValue = 12; break;
                    case "P": numericValue = 13; break;
                    case "Q": numericValue = 14; break;
                    case "R": numericValue = 15; break;
                    case "T": numericValue = 16; break;
                    case "U": numericValue = 17; break;
                    case "V": numericValue = 18; break;
                    case "W": numericValue = 19; break;
                    case "X": numericValue = 20; break;
                    case "Y": numericValue = 21; break;
                    case "Z": numericValue = 22; break;
                    default: numericValue = 0; break;
                }

                // Example: if the characters at positions 1 to 12 are all "1", the sum is 2+3+…+13
                // = 90. Then 90 % 23 = 21, which GetAlphaForUpnNumber turns into "Y".
                outcome += numericValue * (unit + 1);
            }

            // The modulus keeps the result in the range 0 to 22, which is exactly the range that
            // GetAlphaForUpnNumber maps to letters.
            return outcome % 23;
        }

        /// <summary>
        /// Accepts a value only when, after trimming, it has 13 characters and matches one of the
        /// two letter-and-digit patterns, and its first letter equals the check letter worked out
        /// from characters 1 to 12.
        /// </summary>
        public static bool IsValidUpn(this string strUpn)
        {
            bool validPattern = true;

            strUpn = strUpn.Trim();

            if ((strUpn.Length != 13))
            {
                validPattern = false;
            }

            if (validPattern)
            {
                // The second pattern allows a letter in the last place. CalculateUpnCheckChar then
                // converts that letter to a number through its table.
                validPattern = (Regex.IsMatch(strUpn, "[A-HJ-NP-RT-Z](\\d{12})") || Regex.IsMatch(strUpn, "[A-HJ-NP-RT-Z](\\d{11})[A-HJ-NP-RT-Z]"));
            }

            if (validPattern)
            {
                int checkChar = strUpn.CalculateUpnCheckChar();
                // The computed remainder is mapped back to a letter so that it can be compared
                // with the first character as text.
                string checkCharAlphabet = checkChar.GetAlphaForUpnNumber();
                if ((strUpn.Substring(0, 1) != checkCharAlphabet))
                {
                    validPattern = false;
                }
            }

            return validPattern;
        }

        /// <summary>
        /// Accepts only the dashed form of two letters, three two-digit groups and a final letter,
        /// such as "AB-12-34-56-C", ignoring case. Some letters are not allowed in the first two
        /// places, a few first-two-letter pairs are refused, and the final letter must be A to D.
        /// Anything that throws, such as null input, is logged and treated as invalid.
        /// </summary>
        public static bool IsValidNiNumber(this string niNumber)
        {
            try
            {
                if (!Regex.IsMatch(niNumber, @"^[a-z]{2}-\d{2}-\d{2}-\d{2}-[a-z]$", RegexOptions.IgnoreCase))
                {
                    return false;
                }

                // The first letter may not be D, F, I, Q, U or V, and the second may not be D, F,
                // I, O, Q, U or V.
                if (Regex.IsMatch(niNumber[0].ToString(), "^[dfiquv]$", RegexOptions.IgnoreCase)
                    || Regex.IsMatch(niNumber[1].ToString(), "^[dfioquv]$", RegexOptions.IgnoreCase))
                {
                    return false;
                }

                if (Regex.IsMatch(niNumber.Substring(0, 2), "^[g][b]$|^[n][k]$|^[z][z]$", RegexOptions.IgnoreCase))
                {
                    return false;
                }

                // After the format check the string is exactly 13 characters, so index 12 is the
                // final letter. Any letter other than A to D falls through to false.
                if (Regex.IsMatch(niNumber[12].ToString(), @"^[abcd]|\s$", RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message, LogLevel.Information, ex);
            }

            return false;
        }

        /// <summary>
        /// Inverse of the letter table in CalculateUpnCheckChar: 0 to 22 map to A to Z, skipping I,
        /// O and S. Any other number leaves the default char, giving a one-character string that
        /// matches none of these letters.
        /// </summary>
        public static string GetAlphaForUpnNumber(this int thisNum)
        {
            char strAlpha = new char();
            switch (thisNum)
            {
                case 0: strAlpha = 'A'; break;
                case 1: strAlpha = 'B'; break;
                case 2: strAlpha = 'C'; break;
                case 3: strAlpha = 'D'; break;
                case 4: strAlpha = 'E'; break;
                case 5: strAlpha = 'F'; break;
                case 6: strAlpha = 'G'; break;
                case 7: strAlpha = 'H'; break;
                case 8: strAlpha = 'J'; break;
                case 9: strAlpha = 'K'; break;
                case 10: strAlpha = 'L'; break;
                case 11: strAlpha = 'M'; break;
                case 12: strAlpha = 'N'; break;
                case 13: strAlpha = 'P'; break;
                case 14: strAlpha = 'Q'; break;
                case 15: strAlpha = 'R'; break;
                case 16: strAlpha = 'T'; break;
                case 17: strAlpha = 'U'; break;
                case 18: strAlpha = 'V'; break;
                case 19: strAlpha = 'W'; break;
                case 20: strAlpha = 'X'; break;
                case 21: strAlpha = 'Y'; break;
                case 22: strAlpha = 'Z'; break;
            }
            return strAlpha.ToString();
        }

        /// <summary>
        /// The image the bytes hold, or null when there are none.
        /// </summary>
        public static BitmapImage ToImage(this byte[] bytes)
        {
            // Null and empty arrays are treated alike, and callers get null instead of an
            // exception from an empty stream.
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            var image = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is why the stream can be
                // disposed right after the using block.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }

            // Freezing makes the bitmap read-only and lets it be used from threads other than the
            // one that created it.
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Returns the photo's Photograph, or the bundled DefaultUser.png image when the photo or
        /// its Photograph is null. A new default bitmap is created on each call.
        /// </summary>
        public static BitmapImage ToImage(this SimsPersonPhoto simsPersonPhoto)
        {
            Uri defaultUri = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);

            if (simsPersonPhoto?.Photograph == null)
            {
                return new BitmapImage(defaultUri);
            }

            return simsPersonPhoto.Photograph;
        }

        /// <summary>
        /// Merges a freshly synced student into the detailed copy that is already held, and returns
        /// that same detailed instance. The identity, status, photo, grouping and match fields are
        /// always copied. Other data is copied only for the matching category: address and parents
        /// for applications, groups and classes for class options, and current school for
        /// transition data. Any other category copies only the common fields.
        /// </summary>
        public static Student OverrideStudentData(this Student detailedStudent, Student syncStudent, string category)
        {
            // Student
            detailedStudent.ImportType = syncStudent.ImportType;
            detailedStudent.Number = syncStudent.Number;
            detailedStudent.Photo = syncStudent.Photo;
            detailedStudent.RegistrationGroup = syncStudent.RegistrationGroup;
            detailedStudent.ApplicationStatus = syncStudent.ApplicationStatus;
            detailedStudent.IsInvalidDataConfirmed = syncStudent.IsInvalidDataConfirmed;
            detailedStudent.AssignedYearGroup = syncStudent.AssignedYearGroup;
            detailedStudent.AssignedIntakeGroup = syncStudent.AssignedIntakeGroup;
            detailedStudent.AssignedAdmissionGroup = syncStudent.AssignedAdmissionGroup;
            detailedStudent.AssignedYearTaughtIn = syncStudent.AssignedYearTaughtIn;
            detailedStudent.AssignedRegistrationGroup = syncStudent.AssignedRegistrationGroup;
            detailedStudent.SimsPhoto = syncStudent.SimsPhoto;
            // SyncResult is not copied from syncStudent; it comes from the InitSyncResult call on
            // syncStudent.
            detailedStudent.SyncResult = syncStudent.InitSyncResult();

            // Starter
            detailedStudent.GalroLinId = syncStudent.GalroLinId;
            detailedStudent.SimsStudentId = syncStudent.SimsStudentId;
            detailedStudent.SimsApplicationId = syncStudent.SimsApplicationId;
            detailedStudent.LegalForename = syncStudent.LegalForename;
            detailedStudent.LegalSurname = syncStudent.LegalSurname;
            detailedStudent.MiddleName = syncStudent.MiddleName;
            detailedStudent.Gender = syncStudent.Gender;
            detailedStudent.Birthday = syncStudent.Birthday;
            detailedStudent.ApplicationReferenceNumber = syncStudent.ApplicationReferenceNumber;
            detailedStudent.AdmissionsStatus = syncStudent.AdmissionsStatus;
            detailedStudent.OfferStatus = syncStudent.OfferStatus;
            detailedStudent.EnrollmentStatus = syncStudent.EnrollmentStatus;
            detailedStudent.Internal = syncStudent.Internal;

            // Others
            detailedStudent.UpdatedAt = syncStudent.UpdatedAt;
            detailedStudent.Photo = syncStudent.Photo;
            detailedStudent.UniquePupilNumber = syncStudent.UniquePupilNumber;
            detailedStudent.SimsAdmissionNumber = syncStudent.SimsAdmissionNumber;
            detailedStudent.LastSimsSyncedAt = syncStudent.LastSimsSyncedAt;
            detailedStudent.MatchedToSimsBy = syncStudent.MatchedToSimsBy;
            detailedStudent.StudentsMatchingOption = syncStudent.StudentsMatchingOption;

            // A null Parents list is replaced first so that the parent matching below can query
            // and remove without a null check.
            if (detailedStudent.Parents == null)
            {
                detailedStudent.Parents = new List<Parent>();
            }

            switch (category)
            {
                case "Import_Applications":
                    // Only update address and parents
                    detailedStudent.Postcode = syncStudent.Postcode;
                    detailedStudent.Street = syncStudent.Street;
                    detailedStudent.Apartment = syncStudent.Apartment;
                    detailedStudent.HouseName = syncStudent.HouseName;
                    detailedStudent.PostTown = syncStudent.PostTown;
                    detailedStudent.County = syncStudent.County;
                    detailedStudent.Country = syncStudent.Country;
                    detailedStudent.District = syncStudent.District;
                    // Parents are matched by GalroLinId. Parents that are only in
                    // syncStudent are not added here; only existing matches are updated.
                    if (syncStudent.Parents != null)
                    {
                        // If a student's parent is deleted on AP, we need to remove it from their parents list as well
                        if (detailedStudent.Parents.IsNotEmpty())
                        {
                            // Get removed parents
                            List<string> removedParentIds = detailedStudent
                                .Parents
                                .Where(p => syncStudent.Parents.All(c => c.GalroLinId != p.GalroLinId))
                                .Select(p => p.GalroLinId)
                                .ToList();
                            detailedStudent.Parents.RemoveAll(p => removedParentIds.Contains(p.GalroLinId));
                        }

                        foreach (Parent parent in syncStudent.Parents)
                        {
                            // Matching uses GalroLinId equality. A synced parent with no detailed
                            // counterpart is skipped, so parents new to the sync are not added by
                            // this method.
                            Parent detailedParent = detailedStudent.Parents.FirstOrDefault(p => p.GalroLinId == parent.GalroLinId);

                            if (detailedParent != null)
                            {
                                detailedParent.SimsContactId = parent.SimsContactId;
                                detailedParent.SimsAddressId = parent.SimsAddressId;
                                detailedParent.SyncType = parent.SyncType;
                                // The Telephones reference is assigned directly, so the detailed
                                // parent now shares the synced parent's list instance.
                                detailedParent.Telephones = parent.Telephones;
                                detailedParent.Postcode = parent.Postcode;
                                detailedParent.Apartment = parent.Apartment;
                                detailedParent.HouseName = parent.HouseName;
                                detailedParent.Street = parent.Street;
                                detailedParent.County = parent.County;
                                detailedParent.PostTown = parent.PostTown;
                                detailedParent.Country = parent.Country;
                                detailedParent.District = parent.District;
                                detailedParent.Forename = parent.Forename;
                                detailedParent.Surname = parent.Surname;
                                detailedParent.MiddleName = parent.MiddleName;
                                detailedParent.Relationship = parent.Relationship;
                                detailedParent.Title = parent.Title;
                                detailedParent.Gender = parent.Gender;
                                detailedParent.Email = parent.Email;
                                detailedParent.Birthday = parent.Birthday;
                                detailedParent.Photo = parent.Photo;

                                detailedParent.LastSimsSyncedAt = parent.LastSimsSyncedAt;
                                detailedParent.IsMainProfile = parent.IsMainProfile;
                            }
                        }
                    }
                    else
                    {
                        detailedStudent.Parents = syncStudent.Parents;
                    }
                    break;

                case "Import_Class_Options":
                    detailedStudent.Groups = syncStudent.Groups;
                    detailedStudent.Classes = syncStudent.Classes;
                    // UpdatedAt was already copied above, so assigning it again here leaves the
                    // same value.
                    detailedStudent.UpdatedAt = syncStudent.UpdatedAt;
                    break;

                case "Import_Transition_Data":
                    detailedStudent.CurrentSchool = syncStudent.CurrentSchool;
                    detailedStudent.LastAspectSyncedAt = syncStudent.LastAspectSyncedAt;
                    break;
            }

            return detailedStudent;
        }

        /// <summary>
        /// Turns a one-letter code into "Male" or "Female" using Humanizer's Titleize, ignoring
        /// case and surrounding spaces. Blank input or any other code gives an empty string.
        /// </summary>
        public static string ToSimsGender(this string simsGenderCode)
        {
            if (simsGenderCode.IsNullOrWhiteSpace())
            {
                return string.Empty;
            }

            if (simsGenderCode.ToLowerTrim() != "m" && simsGenderCode.ToLowerTrim() != "f")
            {
                return string.Empty;
            }

            return simsGenderCode.ToLowerTrim() == "m" ? "male".Titleize() : "female".Titleize();
        }

        /// <summary>
        /// Reads "T" as true and "F" as false, ignoring case and surrounding spaces. Blank input or
        /// any other code gives null, so callers can tell "unknown" apart from false.
        /// </summary>
        public static bool? ToSimsBoolean(this string simsBooleanCode)
        {
            if (simsBooleanCode.IsNullOrWhiteSpace())
            {
                return null;
            }

            if (simsBooleanCode.ToUpperTrim() != "T" && simsBooleanCode.ToUpperTrim() != "F")
            {
                return null;
            }

            return simsBooleanCode.ToUpperTrim() == "T" ? true : false;
        }

        /// <summary>
        /// Joins the person's non-blank address fields in order, each followed by ", ". Unlike
        /// MultiLineAddress, it keeps HouseName whole and does not split a number from it. A null
        /// person gives an empty string.
        /// </summary>
        public static string ToAddress(this Person person)
        {
            if (person == null)
            {
                return string.Empty;
            }

            string output = string.Empty;

            output += person.Apartment.IsNotNullOrWhiteSpace() ? person.Apartment + ", " : "";
            output += person.HouseName.IsNotNullOrWhiteSpace() ? person.HouseName + ", " : "";
            output += person.Street.IsNotNullOrWhiteSpace() ? person.Street + ", " : "";
            output += person.District.IsNotNullOrWhiteSpace() ? person.District + ", " : "";
            output += person.PostTown.IsNotNullOrWhiteSpace() ? person.PostTown + ", " : "";
            output += person.County.IsNotNullOrWhiteSpace() ? person.County + ", " : "";
            output += person.Postcode.IsNotNullOrWhiteSpace() ? person.Postcode + ", " : "";
            output += person.Country.IsNotNullOrWhiteSpace() ? person.Country + ", " : "";

            // Trim removes the trailing space and TrimEnd the comma before it. For example,
            // "Street, Town, " becomes "Street, Town".
            return output.Trim().TrimEnd(',');
        }

        /// <summary>
        /// Same layout as the Person overload, but HouseNumber is joined to Street with a space
        /// rather than a comma. A null address gives an empty string.
        /// </summary>
        public static string ToAddress(this SimsAddress simsAddress)
        {
            string output = string.Empty;

            if (simsAddress == null)
            {
                return output;
            }

            output += simsAddress.Apartment.IsNotNullOrWhiteSpace() ? simsAddress.Apartment + ", " : "";
            output += simsAddress.HouseName.IsNotNullOrWhiteSpace() ? simsAddress.HouseName + ", " : "";

            if (simsAddress.HouseNumber.IsNotNullOrWhiteSpace())
            {
                output += simsAddress.HouseNumber;
                // When there is a house number but no street, the number still gets its own ", "
                // separator, so the next part does not run into it.
                output += simsAddress.Street.IsNotNullOrWhiteSpace() ? " " + simsAddress.Street + ", " : ", ";
            }
            else
            {
                output += simsAddress.Street.IsNotNullOrWhiteSpace() ? simsAddress.Street + ", " : "";
            }

            output += simsAddress.District.IsNotNullOrWhiteSpace() ? simsAddress.District + ", " : "";
            output += simsAddress.Town.IsNotNullOrWhiteSpace() ? simsAddress.Town + ", " : "";
            output += simsAddress.County.IsNotNullOrWhiteSpace() ? simsAddress.County + ", " : "";
            output += simsAddress.Postcode.IsNotNullOrWhiteSpace() ? simsAddress.Postcode + ", " : "";
            output += simsAddress.Country.IsNotNullOrWhiteSpace() ? simsAddress.Country + ", " : "";
            return output.Trim().TrimEnd(',');
        }

        /// <summary>
        /// Picks one telephone number: the first whose Primary converts to true, else the first
        /// whose Main converts to true, else the first entry. An empty list gives an empty string.
        /// </summary>
        public static string ToTelephone(this List<SimsTelephone> simsTelephones)
        {
            if (simsTelephones.IsEmpty())
            {
                return string.Empty;
            }

            var flagTelephone = simsTelephones.FirstOrDefault(x => x.Primary.ToBoolean());
            if (flagTelephone != null)
            {
                return flagTelephone.Number;
            }

            var mainTelephone = simsTelephones.FirstOrDefault(x => x.Main.ToBoolean());
            if (mainTelephone != null)
            {
                return mainTelephone.Number;
            }

            var firstTelephone = simsTelephones.FirstOrDefault();
            if (firstTelephone != null)
            {
                return firstTelephone.Number;
            }

            return string.Empty;
        }

        /// <summary>
        /// Picks one email address using the same Primary, then Main, then first-entry order as
        /// ToTelephone. An empty list gives an empty string.
        /// </summary>
        public static string ToEmail(this List<SimsEmail> simsEmails)
        {
            if (simsEmails.IsEmpty())
            {
                return string.Empty;
            }

            var flagEmail = simsEmails.FirstOrDefault(x => x.Primary.ToBoolean());
            if (flagEmail != null)
            {
                return flagEmail.Address;
            }

            var mainEmail = simsEmails.FirstOrDefault(x => x.Main.ToBoolean());
            if (mainEmail != null)
            {
                return mainEmail.Address;
            }

            var firstEmail = simsEmails.FirstOrDefault();
            if (firstEmail != null)
            {
                return firstEmail.Address;
            }

            return string.Empty;
        }

        /// <summary>
        /// Finds the candidate that is already linked to this SIMS person. A link is a confirmed
        /// best match, or a manual match whose chosen person has the same id, whether or not it is
        /// confirmed. Internal students are compared on SimsPersonId and others on
        /// SimsApplicationId. Returns null when nothing is linked.
        /// </summary>
        public static SimsMatchingPerson FindLinkedPerson(this SimsMatchingPerson simsPerson, ObservableCollection<SimsMatchingPerson> _matchingStudents)
        {
            SimsMatchingPerson matchedPerson;
            if (simsPerson.IsInternalStudent)
            {
                matchedPerson = _matchingStudents.FirstOrDefault(s =>
                    (s.IsConfirmed && s.StudentsMatchingOption == Enums.StudentsMatchingOptions.BestMatch && s.SimsPersonId == simsPerson.SimsPersonId)
                    || (s.StudentsMatchingOption == Enums.StudentsMatchingOptions.ManualMatch && s.ManualMatchSimsPerson?.SimsPersonId == simsPerson.SimsPersonId)
                    );
            }
            else
            {
                matchedPerson = _matchingStudents.FirstOrDefault(s =>
                    (s.IsConfirmed && s.StudentsMatchingOption == Enums.StudentsMatchingOptions.BestMatch && s.SimsApplicationId == simsPerson.SimsApplicationId)
                    || (s.StudentsMatchingOption == Enums.StudentsMatchingOptions.ManualMatch && s.ManualMatchSimsPerson?.SimsApplicationId == simsPerson.SimsApplicationId)
                    );
            }

            return matchedPerson;
        }

        /// <summary>
        /// Returns "him" for male and "her" for female, comparing case-insensitively after
        /// trimming. Any other gender value gives "them".
        /// </summary>
        public static string GetPronoun(this SimsMatchingPerson simsPerson)
        {
            string pronoun = "them";
            if (simsPerson.Gender.ToLowerTrim() == "Male".ToLower())
            {
                pronoun = "him";
            }
            else if (simsPerson.Gender.ToLowerTrim() == "Female".ToLower())
            {
                pronoun = "her";
            }

            return pronoun;
        }

        /// <summary>
        /// Turns the Telerik validation errors into one Error per distinct message, keeping the
        /// order in which each message first appears.
        /// </summary>
        public static List<Error> GetErrorMessages(this ValidationErrors validationErrors)
        {
            List<Error> errors = validationErrors
                .Cast<ValidationError>()
                .GroupBy(x => x.Message)
                .Select(x => new Error(x.FirstOrDefault()?.Message))
                .ToList();
            return errors;
        }

        /// <summary>
        /// Serializes with Json.NET through the depth-tracking writer. The contract resolver is
        /// given a check that reads the writer's CurrentDepth against maxDepth while serialization
        /// runs. Null input or any failure gives an empty string, and failures are logged.
        /// </summary>
        public static string SerializeObject(this object obj, int maxDepth)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            try
            {
                using (StringWriter stringWriter = new StringWriter())
                {
                    using (var jsonWriter = new MaxDepthJsonTextWriter(stringWriter))
                    {
                        // The check captures jsonWriter, so the resolver must be created inside
                        // this using block and used only with this serializer.
                        var resolver = new MaxDepthContractResolver(() => jsonWriter.CurrentDepth <= maxDepth);
                        var serializer = new JsonSerializer()
                        {
                            ContractResolver = resolver
                        };
                        serializer.Serialize(jsonWriter, obj);
                    }
                    // The JSON writer has been disposed by this point, so the text is read only
                    // after it has finished writing.
                    return stringWriter.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot serialize object", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps the stored match code to a readable label. A null student or null code, or any code
        /// not listed, gives an empty string.
        /// </summary>
        public static string GetNormalizeMatchedByText(this Student student)
        {
            if (student?.MatchedToSimsBy == null)
            {
                return string.Empty;
            }

            return student.MatchedToSimsBy switch
            {
                "application_reference_number" => "Application Reference Number",
                "unique_pupil_number" => "Unique Pupil Number",
                "sims_application_id" => "SIMS Application ID",
                "sims_student_id" => "SIMS Student ID",
                "sims_admission_number" => "SIMS Admission Number",
                "sims_student_id_or_admission_number" => "SIMS Student ID or SIMS Admission Number",
                "names_and_gender_and_birthday" => "Names and Gender and Birthday",
                "names_and_gender_and_birthday_and_postcode" => "Names and Gender and Birthday and Postcode",
                "manually" => "Manual selection",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Returns the fixed list of six applicant section groups, numbered 1 to 6. The student is
        /// only checked for null, and a null student gives an empty list.
        /// </summary>
        public static List<SimsPersonGroup> GetSimsApplicantGroups(this Student student)
        {
            if (student == null)
            {
                return new List<SimsPersonGroup>();
            }

            return new List<SimsPersonGroup>()
            {
                new SimsPersonGroup()
                {
                    Index = 1,
                    Name = "Basic Details",
                },
                new SimsPersonGroup()
                {
                    Index = 2,
                    Name = "Registration"
                },
                new SimsPersonGroup()
                {
                    Index = 3,
                    Name = "Addresses"
                },
                new SimsPersonGroup()
                {
                    Index = 4,
                    Name = "Telephones and Email Addresses"
                },
                new SimsPersonGroup()
                {
                    Index = 5,
                    Name = "Family / Home Details"
                },
                new SimsPersonGroup()
                {
                    Index = 6,
                    Name = "Dietary"
                },
            };
        }

        /// <summary>
        /// Returns the fixed list of six contact section groups, numbered 1 to 6. The contact is
        /// only checked for null, and a null contact gives an empty list.
        /// </summary>
        public static List<SimsPersonGroup> GetSimsContactGroups(this Contact contact)
        {
            if (contact == null)
            {
                return new List<SimsPersonGroup>();
            }
            return new List<SimsPersonGroup>()
            {
                new SimsPersonGroup()
                {
                    Index = 1,
                    Name = "Basic Details",
                },
                new SimsPersonGroup()
                {
                    Index = 2,
                    Name = "Telephones and Email Addresses"
                },
                new SimsPersonGroup()
                {
                    Index = 3,
                    Name = "Addresses"
                },
                new SimsPersonGroup()
                {
                    Index = 4,
                    Name = "Associated People"
                },
                new SimsPersonGroup()
                {
                    Index = 5,
                    Name = "Language"
                },
                new SimsPersonGroup()
                {
                    Index = 6,
                    Name = "Job Details"
                },
            };
        }

        /// <summary>
        /// A null date gives a single space, not an empty string, which keeps the same blank marker
        /// as the non-nullable overload.
        /// </summary>
        public static string ToSimsFormattedDate(this DateTime? dateTime)
        {
            if (dateTime == null)
            {
                return " ";
            }

            return ToSimsFormattedDate(dateTime.GetValueOrDefault());
        }

        /// <summary>
        /// DateTime.MinValue and DateTime.MaxValue are read as "no date" and give a single space.
        /// Any other date is written as two-digit day, two-digit month and four-digit year, joined
        /// by dashes, and then passed through EscapeBlank.
        /// </summary>
        public static string ToSimsFormattedDate(this DateTime dateTime)
        {
            if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            {
                return " ";
            }

            return dateTime.ToString("dd-MM-yyyy").EscapeBlank();
        }

        /// <summary>
        /// True when the given names equal any pairing of legal or preferred forename with legal or
        /// preferred surname, which makes four combinations. Every comparison ignores case and
        /// surrounding spaces through ToLowerTrim.
        /// </summary>
        public static bool HasNameMatching(this SimsMatchingPerson matchingSimsPerson, string forename, string surname)
        {
            if (forename.ToLowerTrim() == matchingSimsPerson.LegalForename.ToLowerTrim()
                && surname.ToLowerTrim() == matchingSimsPerson.LegalSurname.ToLowerTrim())
            {
                return true;
            }

            if (forename.ToLowerTrim() == matchingSimsPerson.LegalForename.ToLowerTrim()
                && surname.ToLowerTrim() == matchingSimsPerson.PreferredSurname.ToLowerTrim())
            {
                return true;
            }

            if (forename.ToLowerTrim() == matchingSimsPerson.PreferredForename.ToLowerTrim()
                && surname.ToLowerTrim() == matchingSimsPerson.LegalSurname.ToLowerTrim())
            {
                return true;
            }

            if (forename.ToLowerTrim() == matchingSimsPerson.PreferredForename.ToLowerTrim()
                && surname.ToLowerTrim() == matchingSimsPerson.PreferredSurname.ToLowerTrim())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// List form of the name check: each of the four pairings passes when any forename in the
        /// list and any surname in the list match. The two matches may come from different
        /// positions in the lists.
        /// </summary>
        public static bool HasNameMatching(this SimsMatchingPerson matchingSimsPerson, List<string> forenames, List<string> surnames)
        {
            if (forenames.Any(n => n.ToLowerTrim() == matchingSimsPerson.LegalForename.ToLowerTrim())
                && surnames.Any(n => n.ToLowerTrim() == matchingSimsPerson.LegalSurname.ToLowerTrim()))
            {
                return true;
            }

            if (forenames.Any(n => n.ToLowerTrim() == matchingSimsPerson.LegalForename.ToLowerTrim())
                && surnames.Any(n => n.ToLowerTrim() == matchingSimsPerson.PreferredSurname.ToLowerTrim()))
            {
                return true;
            }

            if (forenames.Any(n => n.ToLowerTrim() == matchingSimsPerson.PreferredForename.ToLowerTrim())
                && surnames.Any(n => n.ToLowerTrim() == matchingSimsPerson.LegalSurname.ToLowerTrim()))
            {
                return true;
            }

            if (forenames.Any(n => n.ToLowerTrim() == matchingSimsPerson.PreferredForename.ToLowerTrim())
                && surnames.Any(n => n.ToLowerTrim() == matchingSimsPerson.PreferredSurname.ToLowerTrim()))
            {
                return true;
            }

            return false;
        }

        public static bool IsValidGenderFormat(this string gender, bool isNullable = false)
        {
            // A blank gender is valid only when isNullable is set. Otherwise it must equal male
            // or female.
            return gender.IsNullOrWhiteSpace() ? isNullable
                : (gender.ToLowerTrim() == "male".ToLowerTrim() || gender.ToLowerTrim() == "female".ToLowerTrim());
        }

        /// <summary>
        /// Creates a new TextBlock with the shared watermark style each time, so the result can be
        /// placed in exactly one visual tree.
        /// </summary>
        public static System.Windows.Controls.TextBlock CreateWaterMarkContent(this string waterMarkText)
        {
            return new System.Windows.Controls.TextBlock()
            {
                Style = SharedConstants.STYLE_WATERMARK_TEXT_BLOCK,
                Text = waterMarkText
            };
        }

        /// <summary>
        /// Shows a blue male or pink female gender icon, comparing case-insensitively after
        /// trimming. A blank or any other gender calls Hide(false) and leaves Kind and Foreground
        /// as they were.
        /// </summary>
        public static void UpdateGenderIcon(this PackIcon icon, string gender)
        {
            if (gender.IsNullOrWhiteSpace())
            {
                icon.Hide(false);
                return;
            }

            if (gender.ToLowerTrim() != "male" && gender.ToLowerTrim() != "female")
            {
                icon.Hide(false);
                return;
            }

            icon.Show();
            if (gender.ToLowerTrim() == "male")
            {
                icon.Foreground = SharedConstants.COLOR_BLUE;
                icon.Kind = PackIconKind.GenderMale;
            }
            else
            {
                icon.Foreground = SharedConstants.COLOR_PINK;
                icon.Kind = PackIconKind.GenderFemale;
            }
        }

        /// <summary>
        /// Wraps a school subdomain between the session prefix and suffix. ToSchoolDomain removes
        /// both again, so the two stay consistent only while those Session values are unchanged.
        /// </summary>
        public static string ToApiUrl(this string subDomainUrl)
        {
            return Session.ApiUrlPrefix + subDomainUrl + Session.ApiUrlSuffix;
        }

        public static string ToSchoolDomain(this string schoolUrl)
        {
            // Reverses ToApiUrl by removing the prefix, the suffix and "/" with the Remove
            // extension. For example, with prefix P and suffix S, P + "abc" + S gives back "abc".
            return schoolUrl.Remove(Session.ApiUrlPrefix).Remove(Session.ApiUrlSuffix).Remove("/");
        }
        #endregion
    }
}
