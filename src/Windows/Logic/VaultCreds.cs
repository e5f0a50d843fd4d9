namespace LorbeLia.Windows.Logic;

/// <summary>
/// 开库凭据：主密码，外加（如果这个密码库设了）密钥文件本身。
/// 设了密钥文件就把字节一起带上。
///
/// 编码在 <see cref="AddTo"/> 里一处说清：
/// 字节用标准、**带填充**的 base64（<see cref="Convert.ToBase64String"/>）。
/// </summary>
public sealed record VaultCreds(string Password, byte[]? KeyFile = null)
{
    /// <summary>
    /// 把凭据写进一张报文参数表。没有密钥文件的库照旧只带 <c>password</c>。
    /// </summary>
    public void AddTo(
        IDictionary<string, object?> p,
        string passwordKey = "password",
        string keyFileKey = "key_file_b64")
    {
        p[passwordKey] = Password;
        // An empty array counts as no key file. The key-file entry is then not set, and any
        // existing entry under that key stays.
        if (KeyFile is { Length: > 0 } kf)
            p[keyFileKey] = Convert.ToBase64String(kf);
    }
}
