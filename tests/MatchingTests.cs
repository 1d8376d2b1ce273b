/*
 * These tests drive DistributedClassification.ClassifyinChunks directly to check how regex,
 * case-insensitive string and case-sensitive string patterns are counted. They also check how
 * supporting evidence near a match keeps or drops it, and how check-digit rules decide whether a
 * number is valid. Count builds the result array and fails the test on any reported error.
 * WithEvidence attaches keyword and regex lists within a proximity to a pattern before it is
 * counted.
 */
using System.Collections.Generic;
using XMLManager;
using Xunit;

namespace DistributionServer.Tests
{
    /// <summary>
    /// The matching rules of ClassifyinChunks and the check-digit rules patterns name.
    /// </summary>
    public class MatchingTests
    {
        /// <summary>
        /// Runs one classification and returns its counts, one slot per pattern in the order regex,
        /// case-insensitive strings, case-sensitive strings. For example, one regex and one pattern
        /// in each string list give an array of length 3.
        /// </summary>
        private static int[] Count(string content, List<Pattern> regex, List<Pattern> strings = null, List<Pattern> caseStrings = null, bool getAllCount = false)
        {
            // Null string lists become empty lists so that the array length and the call below
            // both work with regex patterns alone.
            strings = strings ?? new List<Pattern>();
            caseStrings = caseStrings ?? new List<Pattern>();
            int[] count = new int[regex.Count + strings.Count + caseStrings.Count];
            ErrorDetail error = new ErrorDetail();
            new DistributedClassification { bIsGetAllCount = getAllCount }.ClassifyinChunks(content, "", regex, strings, caseStrings, ref count, ref error);
            // Any error ClassifyinChunks reports fails the test with its message, so the asserted
            // counts only come from successful runs.
            Assert.True(error.bIsSuccess, error.strErrorMessage);
            return count;
        }

        /// <summary>
        /// Gives the pattern a fresh SupportEvidence with the given proximity, then appends the
        /// minus keywords, plus keywords and plus regexes. The tests below rely on these lists and
        /// the proximity while Enabled is set to 0.
        /// </summary>
        private static Pattern WithEvidence(Pattern pattern, int proximity, string[] minus = null, string[] plus = null, string[] plusRegex = null)
        {
            pattern.supportEvidence = new SupportEvidence { Enabled = 0, Proximity = proximity };
            pattern.supportEvidence.KeywordsMinusList.Keyword.AddRange(minus ?? new string[0]);
            pattern.supportEvidence.KeywordsPlusList.Keyword.AddRange(plus ?? new string[0]);
            pattern.supportEvidence.KeywordsPlusList.Regex.AddRange(plusRegex ?? new string[0]);
            return pattern;
        }

        [Fact]
        public void RegexCaseInsensitiveAndCaseSensitiveStringsCountTheirMatches()
        {
            // In the text, "Secret" and "secret" differ only in case, so the two string lists
            // count them differently.
            int[] count = Count("Secret 123-45-6789, secret 987-65-4321", new List<Pattern> { Support.Regex("SSN", @"\d{3}-\d{2}-\d{4}") },
                new List<Pattern> { Support.Keyword("Any case", @"\bsecret\b") }, new List<Pattern> { Support.Keyword("Exact case", @"\bSecret\b", "Case Sensitive String") });

            // The regex finds both SSNs (2), the case-insensitive string finds "Secret" and
            // "secret" (2), and the case-sensitive string finds only "Secret" (1).
            Assert.Equal(new[] { 2, 2, 1 }, count);
        }

        [Fact]
        public void CountsStayUntouchedWhenEveryMatchIsCounted()
        {
            // With bIsGetAllCount set, the slot stays 0 even though the text holds a match.
            Assert.Equal(new[] { 0 }, Count("123-45-6789", new List<Pattern> { Support.Regex("SSN", @"\d{3}-\d{2}-\d{4}") }, getAllCount: true));
        }

        [Fact]
        public void MinusKeywordWithinProximityRulesThePatternOut()
        {
            // The near and far cases use separate Pattern objects because classification writes
            // back into a pattern, as the Confidence checks below show.
            List<Pattern> near = new List<Pattern> { WithEvidence(Support.Regex("SSN", @"\d{3}-\d{2}-\d{4}"), 10, minus: new[] { "sample" }) };
            List<Pattern> far = new List<Pattern> { WithEvidence(Support.Regex("SSN", @"\d{3}-\d{2}-\d{4}"), 10, minus: new[] { "sample" }) };

            // "sample" lies within 10 characters of the second SSN, and the whole pattern then
            // counts 0, even though the first SSN has no minus keyword near it.
            Assert.Equal(new[] { 0 }, Count("first 111-22-3333 then sample 123-45-6789", near));
            // Here "sample" is far more than 10 characters from the SSN, so the match counts.
            Assert.Equal(new[] { 1 }, Count("sample text that runs on for a long while before 123-45-6789", far));
        }

        [Fact]
        public void PlusKeywordOrSupportiveRegexWithinProximityIsNeeded()
        {
            // A plus keyword within 10 characters keeps the match. The next line, with the keyword
            // far away, counts 0.
            Assert.Equal(new[] { 1 }, Count("ssn: 123-45-6789", new List<Pattern> { WithEvidence(Support.Regex("SSN", @"\d{3}-\d{2}-\d{4}"), 10, plus: new[] { "ssn:" }) }));
            Assert.Equal(new[] { 0 }, Count("ssn: and then a long stretch of words 123-45-6789", new List<Pattern> { WithEvidence(Support.Regex("SSN", @"\d{3}-\d{2}-\d{4}"), 10, plus: new[] { "ssn:" }) }));
            // A plus regex such as "id#77" right before the match works like a plus keyword.
            Assert.Equal(new[] { 1 }, Count("id#77 123-45-6789", new List<Pattern> { WithEvidence(Support.Regex("SSN", @"\d{3}-\d{2}-\d{4}"), 10, plusRegex: new[] { @"id#\d+" }) }));
            // Evidence also applies to the case-insensitive string list. The regex list is empty
            // here, so the single slot belongs to the \bsecret\b pattern, which matches "Secret".
            Assert.Equal(new[] { 1 }, Count("memo: Secret", new List<Pattern>(), new List<Pattern> { WithEvidence(Support.Keyword("Secret", @"\bsecret\b"), 10, plus: new[] { "memo:" }) }));
        }

        [Fact]
        public void ChecksumGivesHighConfidenceToSupportedValidNumbers()
        {
            // Every card pattern uses the Lun rule. They are separate instances because each run
            // sets Confidence on its pattern.
            Pattern valid = WithEvidence(Support.Regex("Card", @"\b(?:\d[ -]?){15}\d\b"), 10);
            valid.Checksum = "Lun";
            Pattern invalid = WithEvidence(Support.Regex("Card", @"\b(?:\d[ -]?){15}\d\b"), 10);
            invalid.Checksum = "Lun";
            Pattern withoutEvidence = Support.Regex("Card", @"\b(?:\d[ -]?){15}\d\b");
            withoutEvidence.Checksum = "Lun";
            Pattern later = WithEvidence(Support.Regex("SSN", @"\d{3}-\d{2}-\d{4}"), 10);

            Assert.Equal(new[] { 1 }, Count("card 4111 1111 1111 1111", new List<Pattern> { valid }));
            Assert.Equal("Heigh", valid.Confidence);
            // The number differs only in its last digit, so it fails the check digit, counts 0 and
            // leaves Confidence at "Low".
            Assert.Equal(new[] { 0 }, Count("card 4111 1111 1111 1112", new List<Pattern> { invalid }));
            Assert.Equal("Low", invalid.Confidence);
            // With no evidence set, the check digit still filters: of the two card numbers, only
            // the valid one is counted.
            Assert.Equal(new[] { 1 }, Count("card 4111 1111 1111 1111, 4111 1111 1111 1112", new List<Pattern> { withoutEvidence }));
            // A valid card followed by an SSN checks that a checksum pattern earlier in the list
            // does not stop the patterns after it from counting.
            Assert.Equal(new[] { 1, 1 }, Count("card 4111 1111 1111 1111 ssn 123-45-6789", new List<Pattern> { valid, later }));
        }

        [Theory]
        [InlineData("Lun", "4111 1111 1111 1111", "4111 1111 1111 1112")]
        [InlineData("Verhoeff", "2345 6789 0127", "2345 6789 0128")]
        [InlineData("UK NHS", "943 476 5919", "943 476 5918")]
        [InlineData("CPF Number", "529.982.247-25", "529.982.247-24")]
        [InlineData("Uniform Civil Number EGN", "7523169263", "7523169264")]
        [InlineData("Belgium ID Card Number", "591-1234567-53", "591-1234567-54")]
        [InlineData("Tax File Number(TFN)", "123 456 782", "123 456 789")]
        [InlineData("Australian Medicare Number", "2123 45670 1", "2123 45671 1")]
        [InlineData("DEA number", "AB1234563", "AB1234564")]
        public void CheckDigitRulesTellValidFromInvalidNumbers(string rule, string valid, string invalid)
        {
            // Each rule must accept its valid number and reject three changes of it: a different
            // last digit, the first character removed, and the last character replaced by "X".
            FalsePositive falsePositive = new FalsePositive();
            Pattern pattern = new Pattern { Checksum = rule };

            Assert.True(falsePositive.ValidateCheckSum(pattern, new Algorithm(), valid));
            Assert.False(falsePositive.ValidateCheckSum(pattern, new Algorithm(), invalid));
            Assert.False(falsePositive.ValidateCheckSum(pattern, new Algorithm(), valid.Substring(1)));
            Assert.False(falsePositive.ValidateCheckSum(pattern, new Algorithm(), valid.Substring(0, valid.Length - 1) + "X"));
        }

        [Fact]
        public void UnknownCheckDigitRuleNeverValidates()
        {
            // Rule names are matched as written, so "lun" in lower case is unknown and nothing
            // validates.
            Assert.False(new FalsePositive().ValidateCheckSum(new Pattern { Checksum = "lun" }, new Algorithm(), "4111111111111111"));
        }
    }
}
