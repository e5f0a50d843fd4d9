namespace LorbeLia.Windows.Logic;

/// <summary>Сгенерированный пароль + оценка силы.</summary>
public sealed record GeneratedSecret(string Value, PasswordStrength Strength);

/// <summary>Результат копирования поля с автоочисткой.</summary>
public sealed record CopyResult(string Value, int ClearAfterSeconds);
