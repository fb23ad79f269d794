namespace SELVOBEX.POS.Desktop;

// إعدادات رفع النسخ الاحتياطية: أسرار الاتصال والمجلد وكلمة سر الاسترجاع.
internal sealed record DriveConfiguration(
    string ClientId = "", string ClientSecret = "", string RefreshToken = "",
    string FolderId = "", string RecoveryPassword = "", bool Enabled = false);
