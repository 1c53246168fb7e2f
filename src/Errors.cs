/*
 * Turns any exception into one message for the user, in Thai or English through L. The switch
 * takes the first arm that matches, so the order of the arms matters. Anything that no arm names
 * falls to the last one, which shows the exception's own message.
 */
using System.Security.Cryptography;
using Anthropic.Exceptions;
using IxveLix.Integrations;

namespace IxveLix;

/// <summary>What went wrong, in words for the user.</summary>
static class Errors
{
    /// <summary>
    /// An HttpRequestException with a null StatusCode got no reply at all, so it is reported as a
    /// lost connection.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        UserException => ex.Message,
        AnthropicUnauthorizedException or AnthropicForbiddenException => L.F("{0} ไม่รับ API key นี้ — ตรวจ key ในหน้าตั้งค่า", "Anthropic"),
        AnthropicApiException api => L.F("{0} ตอบกลับข้อผิดพลาด {1}: {2}", "Anthropic", (int)api.StatusCode, api.Message),
        OdooException odoo => L.F("{0} ตอบกลับข้อผิดพลาด {1}: {2}", "Odoo", odoo.Name, odoo.Message),
        AnthropicIOException or HttpRequestException { StatusCode: null } => L.T("เชื่อมต่ออินเทอร์เน็ตไม่ได้ — ตรวจการเชื่อมต่อแล้วลองใหม่"),
        // Sealed data that does not open was sealed by another Windows user.
        CryptographicException => L.T("เปิดข้อมูลการประชุมไม่ได้ — ไฟล์ถูกสร้างโดยผู้ใช้ Windows คนอื่น"),
        UnauthorizedAccessException => L.T("ไม่มีสิทธิ์เขียนไฟล์นี้"),
        IOException => L.F("อ่านหรือเขียนไฟล์ไม่ได้: {0}", ex.Message),
        _ => L.F("เกิดข้อผิดพลาด: {0}", ex.Message),
    };
}
