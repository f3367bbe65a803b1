/*
 * Prepares name and phone text for CRM fields that have fixed length limits. NameParser joins
 * first and last names into at most 30 characters, shortening in stages and reporting through a
 * ref flag whether anything was dropped; it also reorders a full name so its last word comes first
 * for sorting. PhoneParser turns an area code and number into one string, using a format mask when
 * exactly ten digits are present and otherwise stripping characters until it fits in 15. It also
 * splits a stored phone back into area code and number with the same mask, which it keeps per
 * instance so both directions agree.
 */
using System;

using Sage.STO.WebServices.Resources;

namespace Sage.STO.WebServices.DataObjects
{
    class NameParser
    {
        /// <summary>
        /// Notes:
        /// - For CRM, the max length is 30 characters.
        /// 
        /// - This method:
        ///   1. Removes any leading and trailing spaces from the name parts.
        /// 
        ///   2. If the name does not fall into the max length of 30 characters, the method firstly
        ///   truncates the first name to it's initial. Then if that doesn't work, it drops the
        ///   first name and truncates the last name.
        /// 
        ///   3. The method will indicate that there was some truncation/problem with the name concatenation.
        /// 
        /// </summary>
        private const int maxLength = 30;
        /// <summary>
        /// The truncated flag is reset to false first, so a caller's earlier value never carries
        /// over; it becomes true whenever the result is not simply both trimmed parts. When both
        /// parts are null or empty, the result is an empty string.
        /// </summary>
        public static string ConcatenateName(string firstName, string lastName, ref bool truncated)
        {
            string name = string.Empty;
            truncated = false;
            if (string.IsNullOrEmpty(firstName))
            {
                if (!string.IsNullOrEmpty(lastName))
                {
                    lastName = lastName.Trim();
                    // With only a last name, it is trimmed and cut to 30 characters, and the flag
                    // records that the cut removed something.
                    if (NameParser.maxLength < lastName.Length)
                    {
                        truncated = true;
                    }
                    name = lastName.Substring(0, Math.Min(NameParser.maxLength, lastName.Length));
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(lastName))
                {
                    firstName = firstName.Trim();
                    lastName = lastName.Trim();
                    // The check counts both trimmed parts plus one character, and the result is
                    // built with the shared ConcatNames resource format. Example: a 12-character
                    // first name and a 20-character last name give 33, which is too long, so the
                    // next branch is tried.
                    if ((firstName.Length + lastName.Length + 1) <= NameParser.maxLength)
                    {
                        name = string.Format(Strings.ConcatNames, firstName, lastName);
                    }
                    else if ((lastName.Length+2) <= NameParser.maxLength)
                    {
                        // Reached when the full pair is too long but the last name plus two
                        // characters fits. With the 20-character last name above, 22 fits, so only
                        // the first letter of the first name is kept.
                        truncated = true;
                        name = string.Format(Strings.ConcatNames, firstName.Substring(0,1), lastName);
                    }
                    else
                    {
                        // Even the initial does not fit, so the first name is dropped. A
                        // 29-character last name lands here, since 31 exceeds 30, and is returned
                        // whole but still flagged as truncated.
                        truncated = true;
                        name = lastName.Substring(0, Math.Min(NameParser.maxLength, lastName.Length));
                    }
                }
                else
                {
                    // With only a first name, it is handled like a lone last name: trimmed and cut
                    // to 30 characters.
                    firstName = firstName.Trim();
                    if (NameParser.maxLength < firstName.Length)
                    {
                        truncated = true;
                    }
                    name = firstName.Substring(0, Math.Min(NameParser.maxLength, firstName.Length));
                }
            }
            return name;
        }
        /// <summary>
        /// Moves the last space-separated word to the front, followed by one space and then the
        /// rest. Example: " Mary Ann Smith " is trimmed and its last space found at index 8.
        /// "Smith" is split off and padded to "Smith ", and inserting it before "Mary Ann" gives
        /// "Smith Mary Ann". A name with no space comes back trimmed but otherwise unchanged.
        /// </summary>
        public static string CreateSortName(string wholeName)
        {
            wholeName = wholeName.Trim();
            int lastSpace = wholeName.LastIndexOf(" ");
            if (0 <= lastSpace)
            {
                // Substring keeps the space itself, so the word is trimmed again; trimming the
                // remainder also drops extra spaces that sat before the last word.
                string lastName = wholeName.Substring(lastSpace);
                wholeName = wholeName.Remove(lastSpace);
                wholeName = wholeName.Trim();
                lastName = lastName.Trim();
                lastName = lastName.PadRight(lastName.Length + 1);
                wholeName = wholeName.Insert(0, lastName);
            }
            return wholeName;
        }

    }





    class PhoneParser
    {
        private const int maxLength = 15;
        /// <summary>
        /// Characters removed by StripOutDelimiters; letters and other symbols survive it.
        /// </summary>
        private const string delimiters = @"()- .,";
        /// <summary>
        /// The default mask is 14 characters, inside the 15-character limit, and passes
        /// ValidFormatMask.
        /// </summary>
        private const string defaultFormatMask = "(xxx) yyy-zzzz";
        private string formatMask = PhoneParser.defaultFormatMask;
        public String FormatMask
        {
            get { return formatMask; }
            // An invalid mask raises no error; the setter silently falls back to the default mask.
            set
            {
                formatMask = value;
                if (!PhoneParser.ValidFormatMask(formatMask))
                {
                    formatMask = PhoneParser.defaultFormatMask;
                }
            }
        }
        public string BuildPhone(string areaCode, string phone, ref bool truncated)
        {
            // Cleared first, so a result built from the mask always reports no truncation.
            truncated = false;
            string phoneField = "";
            string fullPhoneWithDigits = areaCode + phone;
            string digitsOnly = "";
            foreach (char c in fullPhoneWithDigits)
            {
                if (char.IsDigit(c))
                {
                    digitsOnly = digitsOnly + c;
                }
            }
            // Digits are gathered from both parts together, and the mask is filled only when there
            // are exactly ten and neither part is empty. The first three digits replace xxx, the
            // next three replace yyy and the last four replace zzzz, so "555" and "123-4567" give
            // "(555) 123-4567" under the default mask. Any other input goes to _BuildPhone, which
            // is the only path that may set the flag.
            if (10 == digitsOnly.Length && 0 < areaCode.Length && 0 < phone.Length)
            {
                phoneField = formatMask.Replace("xxx", digitsOnly.Substring(0, 3));
                phoneField = phoneField.Replace("yyy", digitsOnly.Substring(3, 3));
                phoneField = phoneField.Replace("zzzz", digitsOnly.Substring(6));
            }
            else
            {
                phoneField = PhoneParser._BuildPhone(areaCode, phone, ref truncated);
            }
            return phoneField;
        }
        /// <summary>
        /// Reverses BuildPhone, using only the part of the mask from yyy onward, which is
        /// "yyy-zzzz" for the default. Delimiters are removed but letters are not, so letters count
        /// toward the length. Example: "(555) 123-4567" strips to ten characters, giving area code
        /// "555" and phone "123-4567". Seven characters give no area code, and any other length
        /// returns the input unchanged as the phone.
        /// </summary>
        public void ParsePhone(string fullPhone, ref string areaCode, ref string phone)
        {
            areaCode = "";
            phone = "";
            string digitsOnly = PhoneParser.StripOutDelimiters(fullPhone);
            string mask = formatMask.Substring(formatMask.IndexOf("yyy"));
            if (7 == digitsOnly.Length)
            {
                areaCode = ""; // Set 'areaCode' to empty!
                phone = mask.Replace("yyy", digitsOnly.Substring(0, 3));
                phone = phone.Replace("zzzz", digitsOnly.Substring(3));
            }
            else if (10 == digitsOnly.Length)
            {
                areaCode = digitsOnly.Substring(0, 3);
                phone = mask.Replace("yyy", digitsOnly.Substring(3, 3));
                phone = phone.Replace("zzzz", digitsOnly.Substring(6));
            }
            else
            {
                areaCode = ""; // Set 'areaCode' to empty!
                phone = fullPhone;
            }
        }


        /// <summary>
        /// A mask is valid when it is at most 15 characters and contains xxx, yyy and zzzz, each
        /// without a longer run of the same letter; for example, a mask containing "xxxx" or
        /// "zzzzz" fails.
        /// </summary>
        private static bool ValidFormatMask(string mask)
        {
            bool isValid = true;
            if (mask.Length > maxLength)
            {
                isValid = false;
            }
            else if (!mask.Contains("xxx") || mask.Contains("xxxx"))
            {
                isValid = false;
            }
            else if (!mask.Contains("yyy") || mask.Contains("yyyy"))
            {
                isValid = false;
            }
            else if (!mask.Contains("zzzz") || mask.Contains("zzzzz"))
            {
                isValid = false;
            }
            return isValid;
        }
        /// <summary>
        /// Joins the parts with a space. Only if that exceeds 15 characters does it set the flag
        /// and shorten in stages. Example: "(555)" and "123-4567 ext 89" join to 21 characters, and
        /// dropping delimiters leaves "5551234567ext89", exactly 15, which is kept. If removing
        /// non-digits as well still leaves more than 15, the result is empty.
        /// </summary>
        private static string _BuildPhone(string areaCode, string phone, ref bool truncated)
        {
            string fullPhone = areaCode + " " + phone;
            // Trimming removes the joining space when either part is empty.
            fullPhone = fullPhone.Trim();
            if (fullPhone.Length > maxLength)
            {
                truncated = true;
                fullPhone = PhoneParser.StripOutDelimiters(fullPhone);
                if (fullPhone.Length > maxLength)
                {
                    fullPhone = PhoneParser.StripOutNonDigits(fullPhone);
                    if (fullPhone.Length > maxLength)
                    {
                        fullPhone = "";
                    }
                }
            }
            return fullPhone.Trim();
        }
        private static string StripOutNonDigits(string phone)
        {
            string digitsOnly = "";
            foreach (char c in phone)
            {
                if (char.IsDigit(c))
                {
                    digitsOnly = digitsOnly + c;
                }
            }
            return digitsOnly;
        }
        private static string StripOutDelimiters(string phone)
        {
            string fullPhone = "";
            foreach (char c in phone)
            {
                bool isDelimiter = false;
                foreach (char d in PhoneParser.delimiters)
                {
                    if (c == d)
                    {
                        isDelimiter = true;
                        break;
                    }
                }
                if (!isDelimiter)
                {
                    fullPhone = fullPhone + c;
                }
            }
            return fullPhone;
        }

    }
}
