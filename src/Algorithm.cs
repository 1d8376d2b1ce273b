using System.Linq;
using System.Text.RegularExpressions;

namespace DistributionServer
{
    /// <summary>
    /// Check-digit rules of the identifiers that patterns name in their Checksum. Each check takes
    /// the value without separators and is false for a value of the wrong length or with other
    /// characters where digits belong.
    /// </summary>
    public class Algorithm
    {
        private static readonly int[,] VerhoeffMultiplication =
        {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 2, 3, 4, 0, 6, 7, 8, 9, 5 },
            { 2, 3, 4, 0, 1, 7, 8, 9, 5, 6 }, { 3, 4, 0, 1, 2, 8, 9, 5, 6, 7 },
            { 4, 0, 1, 2, 3, 9, 5, 6, 7, 8 }, { 5, 9, 8, 7, 6, 0, 4, 3, 2, 1 },
            { 6, 5, 9, 8, 7, 1, 0, 4, 3, 2 }, { 7, 6, 5, 9, 8, 2, 1, 0, 4, 3 },
            { 8, 7, 6, 5, 9, 3, 2, 1, 0, 4 }, { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 }
        };

        private static readonly int[,] VerhoeffPermutation =
        {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 5, 7, 6, 2, 8, 3, 0, 9, 4 },
            { 5, 8, 0, 3, 7, 9, 6, 1, 4, 2 }, { 8, 9, 1, 6, 0, 4, 3, 5, 2, 7 },
            { 9, 4, 5, 8, 3, 0, 2, 1, 7, 6 }, { 4, 2, 8, 6, 5, 7, 3, 9, 0, 1 },
            { 2, 7, 9, 3, 8, 0, 6, 4, 1, 5 }, { 7, 0, 4, 6, 9, 1, 3, 2, 5, 8 }
        };

        /// <summary>
        /// Removes spaces, dashes, dots and slashes: "4111-1111 1111.1111" gives "4111111111111111".
        /// </summary>
        public string RemoveAllSeparator(string Value)
        {
            return Regex.Replace(Value, @"[\s\-./]", "");
        }

        /// <summary>
        /// Card numbers of 12 to 19 digits pass when the Luhn sum is a multiple of 10.
        /// </summary>
        public bool CreditLuhn(string Value)
        {
            if (!IsDigits(Value, 12, 19))
                return false;
            int sum = 0;
            for (int i = 0; i < Value.Length; i++)
            {
                int digit = Value[Value.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                }
                sum += digit;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// Aadhaar numbers: 12 digits whose Verhoeff check comes out 0.
        /// </summary>
        public bool AdharVerhoeff(string Value)
        {
            if (!IsDigits(Value, 12, 12))
                return false;
            int check = 0;
            for (int i = 0; i < Value.Length; i++)
            {
                check = VerhoeffMultiplication[check, VerhoeffPermutation[i % 8, Value[Value.Length - 1 - i] - '0']];
            }
            return check == 0;
        }

        /// <summary>
        /// NHS numbers: 10 digits; the first nine weighted 10 down to 2, and 11 less the sum modulo
        /// 11 (11 read as 0, 10 invalid) is the last digit.
        /// </summary>
        public bool UK_NHS(string Value)
        {
            if (!IsDigits(Value, 10, 10))
                return false;
            int check = 11 - WeightedSum(Value, new[] { 10, 9, 8, 7, 6, 5, 4, 3, 2 }) % 11;
            if (check == 11)
                check = 0;
            return check != 10 && check == Value[9] - '0';
        }

        /// <summary>
        /// Brazilian CPF: 11 digits, not all the same, with two check digits, each the weighted sum
        /// times 10 modulo 11 (10 read as 0).
        /// </summary>
        public bool CPF_Number(string Value)
        {
            if (!IsDigits(Value, 11, 11) || Value.Distinct().Count() == 1)
                return false;
            int first = WeightedSum(Value, new[] { 10, 9, 8, 7, 6, 5, 4, 3, 2 }) * 10 % 11 % 10;
            int second = WeightedSum(Value, new[] { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 }) * 10 % 11 % 10;
            return first == Value[9] - '0' && second == Value[10] - '0';
        }

        /// <summary>
        /// Bulgarian EGN: 10 digits; the first nine weighted 2, 4, 8, 5, 10, 9, 7, 3, 6, and the sum
        /// modulo 11 (10 read as 0) is the last digit.
        /// </summary>
        public bool Uniform_Civil_Number_EGN(string Value)
        {
            if (!IsDigits(Value, 10, 10))
                return false;
            return WeightedSum(Value, new[] { 2, 4, 8, 5, 10, 9, 7, 3, 6 }) % 11 % 10 == Value[9] - '0';
        }

        /// <summary>
        /// Belgian identity card numbers: 12 digits; the first ten modulo 97 (0 read as 97) are the
        /// last two.
        /// </summary>
        public bool Belgium_ID_Card_Number(string Value)
        {
            if (!IsDigits(Value, 12, 12))
                return false;
            long check = long.Parse(Value.Substring(0, 10)) % 97;
            return (check == 0 ? 97 : check) == long.Parse(Value.Substring(10));
        }

        /// <summary>
        /// Australian tax file numbers: 9 digits weighted 1, 4, 3, 7, 5, 8, 6, 9, 10 with a sum that
        /// is a multiple of 11.
        /// </summary>
        public bool Tax_File_Numbe(string Value)
        {
            if (!IsDigits(Value, 9, 9))
                return false;
            return WeightedSum(Value, new[] { 1, 4, 3, 7, 5, 8, 6, 9, 10 }) % 11 == 0;
        }

        /// <summary>
        /// Australian Medicare numbers: 10 digits, or 11 with the individual reference; the first
        /// digit 2 to 6, and the first eight weighted 1, 3, 7, 9, 1, 3, 7, 9 give the ninth modulo
        /// 10.
        /// </summary>
        public bool Australian_Medicare(string Value)
        {
            if (!IsDigits(Value, 10, 11) || Value[0] < '2' || Value[0] > '6')
                return false;
            return WeightedSum(Value, new[] { 1, 3, 7, 9, 1, 3, 7, 9 }) % 10 == Value[8] - '0';
        }

        /// <summary>
        /// DEA registration numbers: two letters and seven digits; the first, third and fifth
        /// digits plus twice the second, fourth and sixth end in the seventh.
        /// </summary>
        public bool DEA_Number(string Value)
        {
            if (Value.Length != 9 || !char.IsLetter(Value[0]) || !char.IsLetter(Value[1]) || !IsDigits(Value.Substring(2), 7, 7))
                return false;
            int sum = WeightedSum(Value.Substring(2), new[] { 1, 2, 1, 2, 1, 2 });
            return sum % 10 == Value[8] - '0';
        }

        private static bool IsDigits(string Value, int minLength, int maxLength)
        {
            return Value != null && Value.Length >= minLength && Value.Length <= maxLength && Value.All(c => c >= '0' && c <= '9');
        }

        private static int WeightedSum(string Value, int[] weights)
        {
            int sum = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                sum += (Value[i] - '0') * weights[i];
            }
            return sum;
        }
    }
}
