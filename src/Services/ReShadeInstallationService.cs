using System.IO.Compression;
using System.Security.Cryptography;

namespace DormeTec.Services;

/// <summary>
/// Percentage is the progress value shown alongside Status.
/// </summary>
public sealed record ReShadeInstallProgress(string Status, double Percentage);

/// <summary>Результат установки ReShade: SHA-256 библиотеки среды выполнения и количество установленных файлов.</summary>
public sealed record ReShadeInstallResult(string RuntimeSha256, int InstalledFileCount);
