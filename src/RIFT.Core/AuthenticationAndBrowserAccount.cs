/*
 * Defines the ways a connection can authenticate, plus the Turkish title and consent text shown
 * before a separate browser account is prepared on a root connection.
 */
namespace RIFT.Core;

public enum AuthenticationKind { Password, PrivateKey, Agent }

public static class BrowserAccountPolicy
{
    public const string Title = "Chrome için ayrı sunucu hesabı";
    public const string Consent = "Bu bağlantı root hesabını kullanıyor. Chrome için sunucuda rift-browser adlı, SSH girişi ve sudo yetkisi olmayan ayrı bir sistem hesabı hazırlanacak. Tarayıcı profili /var/lib/rift-browser altında saklanacak; Chrome bu hesabın yetkileriyle ve sandbox açık çalışacak. Chrome kurulu olmalıdır; paket kurulumu yapılmaz. Bu sunucuda hesabı hazırlayıp Chrome’u başlatmaya izin veriyor musunuz?";
}
