/*
 * Rewrites spelled-out Thai numbers of 100 or more as Arabic digits inside any text, leaving
 * smaller numbers as words. ToDigits scans position by position and calls TryRead at each one.
 * TryRead greedily reads digit words and unit words and returns the value and the number of
 * characters consumed. Values of 10,000 or more get comma separators, and spaces are added where
 * digits would touch Thai letters.
 */
using System.Globalization;
using System.Text;

namespace IxveLix.Speech;

/// แปลงตัวเลขไทยที่ Whisper เขียนเป็นคำ ("สองร้อยห้าสิบ") เป็นตัวเลข ("250")
/// ใช้กับข้อความทุกภาษา — คนพูดสลับไทย-อังกฤษกลางประโยค
static class ThaiNumbers
{
    /// <summary>
    /// The list is searched in order and the first word found at the position wins; "เอ็ด" and
    /// "ยี่" are alternate forms of 1 and 2.
    /// </summary>
    static readonly (string Word, int Digit)[] Digits =
        [("ศูนย์", 0), ("หนึ่ง", 1), ("เอ็ด", 1), ("สอง", 2), ("ยี่", 2),
         ("สาม", 3), ("สี่", 4), ("ห้า", 5), ("หก", 6), ("เจ็ด", 7), ("แปด", 8), ("เก้า", 9)];

    /// <summary>
    /// Units run from largest to smallest; "ล้าน" scales everything read so far, while the other
    /// units add into the sub-million segment.
    /// </summary>
    static readonly (string Word, long Power)[] Units =
        [("ล้าน", 1_000_000), ("แสน", 100_000), ("หมื่น", 10_000), ("พัน", 1_000), ("ร้อย", 100), ("สิบ", 10)];

    public static string ToDigits(string text)
    {
        if (!L.HasThai(text)) return text;   // ไม่มีไทยเลย ไม่ต้องเดิน

        var output = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length;)
        {
            // แปลงเฉพาะจำนวนตั้งแต่ร้อยขึ้นไป
            if (TryRead(text, i, out long value, out int length) && value >= 100)
            {
                // A space keeps the digits from running into a preceding Thai word.
                if (output.Length > 0 && IsThaiLetter(output[^1])) output.Append(' ');
                // For example, 250 becomes "250", while 25000 becomes "25,000".
                output.Append(value >= 10_000 ? value.ToString("N0", CultureInfo.InvariantCulture)
                                              : value.ToString(CultureInfo.InvariantCulture));
                i += length;
                if (i < text.Length && IsThaiLetter(text[i])) output.Append(' ');
            }
            else
                output.Append(text[i++]);
        }
        return output.ToString();
    }

    /// อ่านจำนวนหนึ่งจำนวน ถ้าไม่ใช่จำนวน คืน false — เช่น "ยี่สิบ" ต้องไม่กลายเป็น "2 สิบ"
    static bool TryRead(string s, int at, out long value, out int length)
    {
        value = 0;
        length = 0;
        // total holds the millions, segment holds the part below a million, and digit is a pending
        // digit or -1. sawUnit marks that a digit word was read and sawDigit that a unit word was
        // read, so a bare digit word with no unit fails.
        long total = 0, segment = 0, digit = -1;
        int i = at;
        bool sawUnit = false, sawDigit = false;

        while (i < s.Length)
        {
            var d = Digits.FirstOrDefault(x => string.CompareOrdinal(s, i, x.Word, 0, x.Word.Length) == 0);
            // A second digit word in a row is not taken; the unit lookup then fails and reading
            // stops.
            if (d.Word != null && digit < 0)
            {
                // "เอ็ด" ขึ้นต้นจำนวนไม่ได้ ต้องตามหลังตัวเลขอื่น ("ยี่" ขึ้นต้นได้ เช่น "ยี่สิบห้า")
                if (!sawUnit && d.Word is "เอ็ด") return false;
                digit = d.Digit;
                i += d.Word.Length;
                sawUnit = true;
                continue;
            }
            var u = Units.FirstOrDefault(x => string.CompareOrdinal(s, i, x.Word, 0, x.Word.Length) == 0);
            // A unit word only counts after a digit word, so a number cannot begin with a bare
            // unit such as "สิบ".
            if (u.Word == null || !sawUnit) break;
            if (u.Power == 1_000_000)   // "ล้าน" กวาดกลุ่มที่เหลือทั้งหมดขึ้น
            {
                // For example, "สองล้านห้าแสน" first gives (0+0+2)*1,000,000 = 2,000,000, then
                // segment 500,000, for a value of 2,500,000.
                total = (total + segment + (digit < 0 ? 0 : digit)) * 1_000_000;
                segment = 0;
            }
            else
                segment += (digit < 0 ? 1 : digit) * u.Power;
            digit = -1;
            sawDigit = true;
            i += u.Word.Length;
        }

        // ต้องมีหลักอย่างน้อยหนึ่งหลัก และต้องไม่ตัดกลางคำ
        if (!sawDigit || (i < s.Length && IsThaiLetter(s[i]) && !EndsCleanly(s, i))) return false;
        // A trailing digit with no unit is added as ones, so "สองร้อยห้าสิบห้า" gives 200+50+5 =
        // 255.
        value = total + segment + (digit < 0 ? 0 : digit);
        length = i - at;
        return true;
    }

    /// ตัวถัดไปไม่ใช่สระหรือวรรณยุกต์ที่ต่อท้ายพยางค์ — คำที่อ่านได้จบพอดี ไม่ได้เป็นส่วนหนึ่งของคำอื่น
    static bool EndsCleanly(string s, int i) => s[i] is not ('ะ' or 'ั' or 'า' or 'ำ' or 'ิ' or 'ี' or 'ึ' or 'ื' or 'ุ' or 'ู'
        or 'ๆ' or '็' or '่' or '้' or '๊' or '๋' or '์');

    /// <summary>
    /// The range covers Thai consonants, vowels and tone marks but excludes the Thai digits U+0E50
    /// to U+0E59.
    /// </summary>
    static bool IsThaiLetter(char c) => c is >= '\u0E01' and <= '\u0E4E';
}
