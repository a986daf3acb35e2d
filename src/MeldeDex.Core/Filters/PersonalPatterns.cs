using System.Net;
using System.Text.RegularExpressions;
using MeldeDex.Core.Models;

namespace MeldeDex.Core.Filters;

/// <summary>The check a match must also pass, beyond its regex.</summary>
public enum PatternCheck { None, Luhn, Mod97, IpAddress, TaxId, SocialSecurity }

/// <summary>A pattern of the Personal data step: built in, or the user's own.</summary>
public sealed record PersonalPattern(string Name, string Regex, PatternCheck Check, bool OnByDefault, string Hint);

/// <summary>The built-in patterns of the Personal data step, the ones a step has on, and their checks.</summary>
public static class PersonalPatterns
{
    /// <summary>In the order they run: a match is replaced before the next pattern reads the text.</summary>
    public static IReadOnlyList<PersonalPattern> BuiltIn { get; } =
    [
        new("Email", @"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", PatternCheck.None, true, "E-mail addresses"),
        new("IBAN", @"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,3})?\b", PatternCheck.Mod97, true, "International bank account numbers"),
        new("Card number", @"\b(?:\d{4}[ -]?){3}\d{1,7}\b|\b\d{4}[ -]?\d{6}[ -]?\d{5}\b|\b\d{13,19}\b", PatternCheck.Luhn, true, "Payment card numbers, 13 to 19 digits"),
        new("German tax ID", @"\b[1-9]\d{10}\b", PatternCheck.TaxId, true, "Steuerliche Identifikationsnummer, 11 digits"),
        new("German social security number", @"\b\d{2} ?\d{6} ?[A-Z] ?\d{3}\b", PatternCheck.SocialSecurity, true, "Rentenversicherungsnummer, e.g. 12 010180 M 00x"),
        new("IP address", @"\b\d{1,3}(?:\.\d{1,3}){3}\b", PatternCheck.IpAddress, false, "IPv4 addresses; off by default, as tool calls often name servers"),
        new("Phone number", @"(?<![\w+])(?:\+\d{1,3}[ /-]?(?:\(0\)[ ]?)?|0)\d{2,5}(?:[ /-]?\d{2,8}){1,3}\b", PatternCheck.None, true, "Phone numbers starting with + or 0"),
    ];

    /// <summary>The patterns a step has on: built-ins by their default unless switched, with their
    /// regex overrides, then the step's own patterns not switched off.</summary>
    public static List<PersonalPattern> Active(FunnelFilter filter)
    {
        // A built-in that is on by default goes off only through DisabledDetectors. One that is
        // off by default comes on only through EnabledDetectors, so listing a default-on name
        // there changes nothing.
        List<PersonalPattern> active = [];
        foreach (var p in BuiltIn)
        {
            var on = p.OnByDefault ? !filter.DisabledDetectors.Contains(p.Name) : filter.EnabledDetectors.Contains(p.Name);
            // An override swaps only the regex. The built-in's Check stays, so every match of the
            // new regex must still pass the shipped check.
            if (on) active.Add(filter.RegexOverrides.TryGetValue(p.Name, out var regex) ? p with { Regex = regex } : p);
        }
        // Own patterns never get a check. A name in DisabledDetectors switches off both a built-in
        // and an own pattern of that name.
        foreach (var own in filter.Patterns.Where(o => !filter.DisabledDetectors.Contains(o.Name)))
            active.Add(new PersonalPattern(own.Name, own.Regex, PatternCheck.None, true, "Your pattern"));
        return active;
    }

    /// <summary>What is wrong with a pattern (the parser's message for a broken regex), or null.</summary>
    public static string? Validate(string name, string regex)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Give the pattern a name.";
        if (string.IsNullOrWhiteSpace(regex)) return "Enter a regular expression.";
        try
        {
            // The regex is built only to surface parse errors and is then dropped. This uses
            // default options, with no match timeout.
            _ = new Regex(regex);
            return null;
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Whether a match passes its pattern's check.</summary>
    public static bool Passes(PatternCheck check, string value)
    {
        // Digits come from the whole match, so spaces and dashes in a card or tax number drop out
        // before counting.
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        return check switch
        {
            PatternCheck.Luhn => digits.Length is >= 13 and <= 19 && Luhn(digits),
            PatternCheck.Mod97 => Mod97(value),
            PatternCheck.IpAddress => IPAddress.TryParse(value, out _) && value.Split('.').All(o => o.Length == 1 || o[0] != '0'),
            PatternCheck.TaxId => digits.Length == 11 && TaxIdCheck(digits),
            PatternCheck.SocialSecurity => SocialSecurityCheck(value),
            _ => true,
        };
    }

    public static bool Luhn(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Digits are read from the right. Every second one is doubled, and a result above 9
            // loses 9 (8 → 16 → 7). "79927398713" sums to 70 and passes.
            var d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
        }
        return sum % 10 == 0;
    }

    /// <summary>ISO 13616: the country code and check digits moved to the end, letters as 10–35, the number mod 97 is 1.</summary>
    public static bool Mod97(string iban)
    {
        var s = iban.Replace(" ", "").ToUpperInvariant();
        // Spaces are removed and lower case is accepted. The 15–34 length bound also ensures the
        // four-character rotation below has characters to move.
        if (s.Length is < 15 or > 34 || !s.All(char.IsAsciiLetterOrDigit)) return false;
        var remainder = 0;
        foreach (var c in s[4..] + s[..4])
        {
            var value = char.IsAsciiDigit(c) ? c - '0' : c - 'A' + 10;
            // A letter stands for two digits (10–35), so the remainder shifts by 100; a digit
            // shifts by 10. The remainder stays below 97, so int never overflows.
            remainder = value > 9 ? (remainder * 100 + value) % 97 : (remainder * 10 + value) % 97;
        }
        return remainder == 1;
    }

    /// <summary>ISO 7064 MOD 11,10 over the first ten digits gives the eleventh.</summary>
    public static bool TaxIdCheck(string digits)
    {
        // The running product starts at 10, and a sum of 0 counts as 10. The product therefore
        // stays in 1..10, the check in 1..10, and 10 becomes 0.
        var product = 10;
        for (var i = 0; i < 10; i++)
        {
            var sum = (digits[i] - '0' + product) % 10;
            if (sum == 0) sum = 10;
            product = sum * 2 % 11;
        }
        var check = 11 - product;
        return (check == 10 ? 0 : check) == digits[10] - '0';
    }

    /// <summary>The letter as its two-digit place in the alphabet, weights 2,1,2,5,7,1,2,1,2,1,2,1, cross sums added, mod 10.</summary>
    public static bool SocialSecurityCheck(string value)
    {
        var s = value.Replace(" ", "").ToUpperInvariant();
        // Spaces are removed first. Exactly 12 characters must remain, with an upper-case letter
        // at index 8, else the check fails.
        if (s.Length != 12 || !char.IsAsciiLetterUpper(s[8])) return false;
        // The letter becomes its two-digit place, e.g. "M" → "13". With the 8 leading and 2
        // trailing digits this gives the 12 weighted digits; s[11] is the check digit.
        var numbers = s[..8] + (s[8] - 'A' + 1).ToString("00") + s[9..11];
        int[] weights = [2, 1, 2, 5, 7, 1, 2, 1, 2, 1, 2, 1];
        var total = 0;
        for (var i = 0; i < 12; i++)
        {
            var p = (numbers[i] - '0') * weights[i];
            // A product's cross sum is added, e.g. 7 × 9 = 63 adds 9.
            total += p / 10 + p % 10;
        }
        return total % 10 == s[11] - '0';
    }
}
