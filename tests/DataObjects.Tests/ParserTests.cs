/*
 * Pins down the truncation rules of NameParser and PhoneParser through expected values. A full
 * name must fit in 30 characters, and a phone that is not a 3-digit area code with 7 digits is
 * shrunk to at most 15 characters. The ref flag reports whether text was cut, and ParsePhone
 * splits a number back into its area code and number.
 */
using Sage.STO.WebServices.DataObjects;
using Xunit;

namespace DataObjects.Tests
{
    public class ParserTests
    {
        [Fact]
        public void NameParser_FitsNamesInThirtyCharactersAndBuildsSortNames()
        {
            // The flag starts true to show that a call cutting nothing resets it to false; it is
            // later set false to show that a cut sets it.
            bool truncated = true;
            Assert.Equal("Ann Lee", NameParser.ConcatenateName(" Ann ", "Lee ", ref truncated));
            Assert.False(truncated);
            // "Bartholomew Fitzwilliam-Worthington" is 35 characters, so the first name is cut to
            // its initial, giving 25.
            Assert.Equal("B Fitzwilliam-Worthington", NameParser.ConcatenateName("Bartholomew", "Fitzwilliam-Worthington", ref truncated));
            Assert.True(truncated);
            truncated = false;
            // The 34-character last name alone exceeds 30, so the first name is dropped and the
            // last name is cut to its first 30 characters.
            Assert.Equal("Abcdefghijklmnopqrstuvwxyzabcd", NameParser.ConcatenateName("Ann", "Abcdefghijklmnopqrstuvwxyzabcdefgh", ref truncated));
            Assert.True(truncated);

            // The last word moves to the front and the outer spaces are trimmed.
            Assert.Equal("Smith Mary Ann", NameParser.CreateSortName(" Mary Ann Smith "));
            Assert.Equal("Smith", NameParser.CreateSortName("Smith"));
        }

        [Fact]
        public void PhoneParser_FormatsTenDigitsAndShrinksOtherNumbersToFifteenCharacters()
        {
            PhoneParser parser = new PhoneParser();
            bool truncated = true;
            // Area code 604 plus 7 digits make 10, which are formatted as "(604) 555-0100".
            Assert.Equal("(604) 555-0100", parser.BuildPhone("604", "555.0100", ref truncated));
            Assert.False(truncated);
            Assert.Equal("555-0100 x1", parser.BuildPhone("", "555-0100 x1", ref truncated));
            Assert.False(truncated);
            // At 18 characters the number is too long, so spaces, parentheses and hyphens are
            // dropped, leaving the 13 characters "5551234567x89".
            Assert.Equal("5551234567x89", parser.BuildPhone("", "(555) 123-4567 x89", ref truncated));
            Assert.True(truncated);
            // The plus sign and the letters "ext" are dropped too, leaving 13 digits.
            Assert.Equal("1555123456789", parser.BuildPhone("+1", "(555) 123-4567 ext 89", ref truncated));
            // Even with only digits kept, 44 plus 14 digits make 16, which exceeds 15, so the
            // result is empty.
            Assert.Equal("", parser.BuildPhone("+44", "(555) 123-4567 ext 8901", ref truncated));

            string areaCode = null;
            string phone = null;
            parser.ParsePhone("555-0100", ref areaCode, ref phone);
            Assert.Equal(("", "555-0100"), (areaCode, phone));
            parser.ParsePhone("(604) 555-0100", ref areaCode, ref phone);
            Assert.Equal(("604", "555-0100"), (areaCode, phone));
            // The earlier "604" is replaced by an empty area code, since each call sets both
            // outputs.
            parser.ParsePhone("12345", ref areaCode, ref phone);
            Assert.Equal(("", "12345"), (areaCode, phone));
        }
    }
}
