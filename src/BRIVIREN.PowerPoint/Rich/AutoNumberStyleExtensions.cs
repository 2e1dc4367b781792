/*
 * Converts AutoNumberStyle flag sets to and from attribute text made of a numeral kind plus
 * optional punctuation, such as "arabicPeriod" or "romanUcParenR", and renders a number in a given
 * style. Parse and ToAttr treat the flags as two groups, one numeral kind and one punctuation
 * mark, and take the first match in a fixed order. Format adds the paren and period flags around
 * the output of the private Roman and Alpha helpers. ToAttr requires a numeral kind, while Format
 * falls back to plain digits.
 */
using System.Text;

namespace BRIVIREN.PowerPoint.Rich;

public static class AutoNumberStyleExtensions
{
    const string AlphaUpper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    const string AlphaLower = "abcdefghijklmnopqrstuvwxyz";
		
    /// <summary>
    /// Greedy table ordered largest first and including the subtractive pairs; Roman walks it in
    /// order, so 1994 becomes M, CM, XC, IV = "MCMXCIV".
    /// </summary>
    static readonly KeyValuePair<int, string>[] RomanNumerals =
    {
        new(1000, "M"),
        new(900, "CM"), new(500, "D"), new(400, "CD"), new(100, "C"), new(90, "XC"),
        new(50, "L"), new(40, "XL"), new(10, "X"), new(9, "IX"), new(5, "V"), new(4, "IV"), new(1, "I")
    };

    public static AutoNumberStyle Parse(string attr)
    {
        // Matching ignores case and works by substring, so "arabicPeriod" becomes Arabic | Period.
        attr = attr.ToLowerInvariant();
        AutoNumberStyle ret = AutoNumberStyle.None;
        // Only one punctuation flag is taken, and the else chain gives Period priority over the
        // paren forms; with no match the punctuation bits stay clear.
        if (attr.Contains("period"))
            ret |= AutoNumberStyle.Period;
        else if (attr.Contains("parenboth"))
            ret |= AutoNumberStyle.BothParen;
        else if (attr.Contains("parenr"))
            ret |= AutoNumberStyle.RightParen;
        // Only one numeral kind is set, and Upper is added only for the Uc variants; text with
        // none of these words leaves the kind bits clear.
        if (attr.Contains("romanuc"))
            ret |= AutoNumberStyle.Upper | AutoNumberStyle.Roman;
        else if (attr.Contains("romanlc"))
            ret |= AutoNumberStyle.Roman;
        else if (attr.Contains("alphauc"))
            ret |= AutoNumberStyle.Upper | AutoNumberStyle.Alpha;
        else if (attr.Contains("alphalc"))
            ret |= AutoNumberStyle.Alpha;
        else if (attr.Contains("arabic"))
            ret |= AutoNumberStyle.Arabic;
        return ret;
    }

    public static string ToAttr(this AutoNumberStyle style)
    {
        var builder = new StringBuilder();
        // The case suffix is written only for alpha and roman; arabic ignores Upper.
        void CheckUpper() => builder.Append((style & AutoNumberStyle.Upper) == AutoNumberStyle.Upper ? "Uc" : "Lc");
        // A numeral kind is required: a style with none of Alpha, Roman or Arabic throws
        // ArgumentException, and Alpha wins if several kind bits are set.
        if ((style & AutoNumberStyle.Alpha) == AutoNumberStyle.Alpha)
        {
            builder.Append("alpha");
            CheckUpper();
        }
        else if ((style & AutoNumberStyle.Roman) == AutoNumberStyle.Roman)
        {
            builder.Append("roman");
            CheckUpper();
        }
        else if ((style & AutoNumberStyle.Arabic) == AutoNumberStyle.Arabic)
        {
            builder.Append("arabic");
        }
        else throw new ArgumentException("AutoNumberStyle must be alpha, roman, or arabic", nameof(style));
        // At most one punctuation suffix is written, tested in this order; with none, the result
        // is just the kind, e.g. Upper | Roman gives "romanUc".
        if ((style & AutoNumberStyle.Period) == AutoNumberStyle.Period)
            builder.Append("Period");
        else if ((style & AutoNumberStyle.BothParen) == AutoNumberStyle.BothParen)
            builder.Append("ParenBoth");
        else if ((style & AutoNumberStyle.LeftParen) == AutoNumberStyle.LeftParen)
            builder.Append("ParenL");
        else if ((style & AutoNumberStyle.RightParen) == AutoNumberStyle.RightParen)
            builder.Append("ParenR");

        return builder.ToString();
    }

    private static void Roman(int num, StringBuilder builder, bool lower)
    {
        // Subtracts each value as many times as it fits, so a num of zero or less appends nothing.
        foreach (var (key, value) in RomanNumerals)
        {
            while (num >= key)
            {
                builder.Append(lower ? value.ToLowerInvariant() : value);
                num -= key;
            }
        }
    }

    private static void Alpha(int num, StringBuilder builder, string alphabet)
    {
        // Shifts to zero-based; letters repeat instead of carrying, so with 26 letters 1 gives
        // "a", 27 gives "aa" (26/26+1 = 2 copies of index 0) and 28 gives "bb".
        num--;
        var numberOfCharacters = num / alphabet.Length + 1;
        var characterInAlphabet = num % alphabet.Length;
        builder.Append(new string(alphabet[characterInAlphabet], numberOfCharacters));
    }

    public static string Format(this AutoNumberStyle style, int num)
    {
        var builder = new StringBuilder();
        // Output order is left paren, numeral, period, right paren, so a style with Alpha plus
        // both paren bits formats 3 as "(c)".
        if ((style & AutoNumberStyle.LeftParen) == AutoNumberStyle.LeftParen) builder.Append('(');

        // Any style without Alpha or Roman, including None, prints decimal digits.
        if ((style & AutoNumberStyle.Alpha) == AutoNumberStyle.Alpha)
            Alpha(num, builder, (style & AutoNumberStyle.Upper) == AutoNumberStyle.Upper ? AlphaUpper : AlphaLower);
        else if ((style & AutoNumberStyle.Roman) == AutoNumberStyle.Roman)
            Roman(num, builder, (style & AutoNumberStyle.Upper) != AutoNumberStyle.Upper);
        else
            builder.Append(num);
        if ((style & AutoNumberStyle.Period) == AutoNumberStyle.Period)
            builder.Append('.');
        if ((style & AutoNumberStyle.RightParen) == AutoNumberStyle.RightParen)
            builder.Append(')');

        return builder.ToString();
    }
}
