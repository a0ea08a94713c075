/*
 * Manages the WireGuard client profile. ProvisionAsync ensures a stored installation ID and
 * protected private key exist and derives the public key with wg.exe. It then enrolls with the
 * provisioning service, checks the returned server key against configuration and saves the tunnel
 * parameters. ConnectAsync reloads and validates the profile, builds WireGuard configuration text
 * containing the unprotected private key, and hands it to the helper client. Disconnect and
 * availability checks go straight to the helper. Each instance creates its own profile store and
 * helper client.
 */
using System.IO;
using System.Text;
using DormeTec.Models;

namespace DormeTec.Services
{
    public sealed class VpnClientService
    {
        private const string WireGuardDirectory = "WireGuard";
        private const string WireGuardKeyExecutable = "wg.exe";

        private readonly VpnProfileService profileService = new();
        private readonly VpnHelperClient helperClient = new();

        /// <summary>
        /// When configuration pins a server key, the stored key must match it after trimming with
        /// ordinal comparison, while an empty configured key accepts any provisioned profile.
        /// </summary>
        public async Task<bool> IsProvisionedAsync(VpnConfiguration configuration, CancellationToken cancellationToken)
        {
            var profile = await profileService.LoadAsync(cancellationToken);
            return profile?.IsProvisioned == true
                && (string.IsNullOrWhiteSpace(configuration.ServerPublicKey)
                    || string.Equals(
                        profile.ServerPublicKey.Trim(),
                        configuration.ServerPublicKey.Trim(),
                        StringComparison.Ordinal));
        }

        public Task<bool> IsHelperAvailableAsync(VpnConfiguration configuration, CancellationToken cancellationToken)
        {
            return helperClient.IsAvailableAsync(configuration.HelperPipeName, cancellationToken);
        }

        public async Task ProvisionAsync(VpnConfiguration configuration, string enrollmentCode, CancellationToken cancellationToken)
        {
            var profile = await profileService.LoadAsync(cancellationToken) ?? new VpnProfile();
            // The ID is generated once and persisted with the profile, so later enrollments reuse
            // it.
            if (profile.InstallationId == Guid.Empty)
            {
                profile.InstallationId = Guid.NewGuid();
            }

            // The key pair is created only when none is stored and is saved before enrollment, so
            // a failed enrollment leaves the same key for a retry.
            if (string.IsNullOrWhiteSpace(profile.ProtectedPrivateKey))
            {
                var privateKey = await RunWireGuardKeyCommandAsync("genkey", null, cancellationToken);
                profile.ProtectedPrivateKey = VpnProfileService.ProtectPrivateKey(privateKey);
                await profileService.SaveAsync(profile, cancellationToken);
            }

            var rawPrivateKey = VpnProfileService.UnprotectPrivateKey(profile.ProtectedPrivateKey);
            // The public key is derived again on each call by feeding the stored private key to
            // wg.exe on standard input.
            var publicKey = await RunWireGuardKeyCommandAsync("pubkey", rawPrivateKey, cancellationToken);
            using var provisioningService = new VpnProvisioningService(configuration);
            var response = await provisioningService.EnrollAsync(
                profile.InstallationId,
                publicKey,
                enrollmentCode,
                cancellationToken);
            // The pinned-key check runs before the profile is changed, so a mismatch throws and
            // leaves the saved profile as it was.
            if (!string.IsNullOrWhiteSpace(configuration.ServerPublicKey)
                && !string.Equals(
                    response.ServerPublicKey.Trim(),
                    configuration.ServerPublicKey.Trim(),
                    StringComparison.Ordinal))
            {
                throw new VpnException("VPN-сервер вернул другой публичный ключ. Обновите конфигурацию лаунчера.");
            }

            // Re-enrolling against a different server key backs up the existing profile before it
            // is overwritten.
            if (profile.IsProvisioned
                && !string.Equals(
                    profile.ServerPublicKey,
                    response.ServerPublicKey,
                    StringComparison.Ordinal))
            {
                profileService.BackupExistingProfile();
            }

            profile.Address = response.Address;
            profile.ServerPublicKey = response.ServerPublicKey;
            profile.Endpoint = response.Endpoint;
            // Null lists from the response become empty arrays so validation and config building
            // can enumerate them.
            profile.DnsServers = response.DnsServers ?? [];
            profile.AllowedIps = response.AllowedIps ?? [];
            profile.PersistentKeepalive = response.PersistentKeepalive;
            // Validation happens before saving so an invalid enrollment response is never
            // persisted.
            ValidateProfile(profile);
            await profileService.SaveAsync(profile, cancellationToken);
        }

        public async Task ConnectAsync(VpnConfiguration configuration, CancellationToken cancellationToken)
        {
            var profile = await profileService.LoadAsync(cancellationToken)
                ?? throw new VpnException("VPN-профиль ещё не активирован.");
            ValidateProfile(profile);
            var privateKey = VpnProfileService.UnprotectPrivateKey(profile.ProtectedPrivateKey);
            var tunnelConfiguration = BuildTunnelConfiguration(profile, privateKey);
            await helperClient.ConnectAsync(configuration, tunnelConfiguration, cancellationToken);
        }

        public Task DisconnectAsync(VpnConfiguration configuration, CancellationToken cancellationToken)
        {
            return helperClient.DisconnectAsync(configuration, cancellationToken);
        }

        /// <summary>
        /// Produces INI-style WireGuard text with an [Interface] section and a [Peer] section. The
        /// DNS line is omitted when there are no DNS servers, while AllowedIPs is always written
        /// even if empty.
        /// </summary>
        private static string BuildTunnelConfiguration(VpnProfile profile, string privateKey)
        {
            var builder = new StringBuilder()
                .AppendLine("[Interface]")
                .Append("PrivateKey = ")
                .AppendLine(privateKey.Trim())
                .Append("Address = ")
                .AppendLine(profile.Address.Trim());
            if (profile.DnsServers.Length > 0)
            {
                builder.Append("DNS = ")
                    .AppendLine(string.Join(", ", profile.DnsServers));
            }

            builder.AppendLine()
                .AppendLine("[Peer]")
                .Append("PublicKey = ")
                .AppendLine(profile.ServerPublicKey.Trim())
                .Append("Endpoint = ")
                .AppendLine(profile.Endpoint.Trim())
                .Append("AllowedIPs = ")
                .AppendLine(string.Join(", ", profile.AllowedIps))
                .Append("PersistentKeepalive = ")
                .AppendLine(profile.PersistentKeepalive.ToString());

            return builder.ToString();
        }

        /// <summary>
        /// The address is checked only up to its "/" prefix length, so "addr/32" validates "addr",
        /// and the server key must decode to 32 bytes.
        /// </summary>
        private static void ValidateProfile(VpnProfile profile)
        {
            // Line breaks in address, DNS servers, endpoint or allowed IPs are rejected so values
            // cannot add extra lines to the generated config.
            if (!profile.IsProvisioned
                || !TryValidateWireGuardKey(profile.ServerPublicKey)
                || !System.Net.IPAddress.TryParse(profile.Address.Split('/')[0], out _)
                || profile.Address.IndexOfAny(['\r', '\n']) >= 0
                || profile.DnsServers.Any(value => value.IndexOfAny(['\r', '\n']) >= 0)
                || profile.Endpoint.IndexOfAny(['\r', '\n']) >= 0
                || profile.AllowedIps.Any(value => value.IndexOfAny(['\r', '\n']) >= 0))
            {
                throw new VpnException("VPN-профиль повреждён или содержит неверные параметры.");
            }
        }

        private static bool TryValidateWireGuardKey(string value)
        {
            try
            {
                // A 32-byte key is the 44-character base64 form, and anything that is not valid
                // base64 returns false.
                return Convert.FromBase64String(value.Trim()).Length == 32;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static async Task<string> RunWireGuardKeyCommandAsync(
            string command,
            string? standardInput,
            CancellationToken cancellationToken)
        {
            var executablePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                WireGuardDirectory,
                WireGuardKeyExecutable);
            // wg.exe is looked up only in the WireGuard folder under Program Files.
            if (!File.Exists(executablePath))
            {
                throw new VpnException("WireGuard не установлен. Переустановите launcher от имени администратора.");
            }

            var startInfo = new System.Diagnostics.ProcessStartInfo(executablePath, command)
            {
                UseShellExecute = false,
                RedirectStandardInput = standardInput is not null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            using var process = System.Diagnostics.Process.Start(startInfo)
                ?? throw new VpnException("Не удалось запустить WireGuard.");
            if (standardInput is not null)
            {
                // The key is written with a newline and standard input is then closed so wg.exe
                // sees end of input.
                await process.StandardInput.WriteLineAsync(standardInput.AsMemory(), cancellationToken);
                process.StandardInput.Close();
            }

            // Both output streams are read before waiting for exit, so neither pipe can fill and
            // stall the process.
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            var output = (await outputTask).Trim();
            var error = (await errorTask).Trim();
            // A non-zero exit or empty output fails, and the message is taken from standard error
            // when it has any text.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                throw new VpnException(string.IsNullOrWhiteSpace(error)
                    ? "WireGuard не смог создать ключ устройства."
                    : error);
            }

            return output;
        }
    }
}
