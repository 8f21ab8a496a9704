/*
 * Free-text settings with ObjType 2, plus two text kinds that narrow what IsValidValue accepts.
 */
using System.Globalization;

namespace Api
{
    public class TextSetting : Setting
    {
        public TextSetting()
        {
            ObjType = 2;
        }

        public override bool IsValidValue(string value)
        {
            // Any value that reaches this check is accepted and replaces the default.
            return true;
        }
    }

    public class HexadecimalColorCodeSetting : TextSetting
    {
        public override bool IsValidValue(string value)
        {
            // Needs a lowercase 0x prefix and exactly six more characters: "0xFF8800" passes,
            // "0XFF8800" and "0xFFF" fail.
            if(!value.StartsWith("0x") || value.Length != 8)
            {
                return false;
            }

            // The hex parse rejects non-hex characters, so "0xGG0000" fails.
            if(!int.TryParse(value.Substring(2), 
                             NumberStyles.HexNumber,
                             CultureInfo.InvariantCulture,
                             out _))
            {
                return false;
            }

            return true;
        }
    }

    public class PositiveIntegerSetting : TextSetting
    {
        public override bool IsValidValue(string value)
        {
            // NumberStyles.Integer allows surrounding whitespace and a sign, so "+5" passes;
            // values beyond the int range fail to parse.
            if (!int.TryParse(value,
                             NumberStyles.Integer,
                             CultureInfo.InvariantCulture,
                             out int inputAsint))
            {
                return false;
            }

            // Zero is accepted; only negatives are refused.
            if(inputAsint < 0)
            {
                return false;
            }

            return true;
        }
    }
}
