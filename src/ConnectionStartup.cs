/*
 * Loads the configuration at plugin start and, when none exists, offers connection by code. Load
 * resolves the stable configs directory, reads the configuration from the stable or legacy
 * location, requires a non-empty terminal id and publishes the locator in both cases. Without a
 * configuration it first checks that no journals, installation record or pending binding conflict,
 * then adds a plugins-menu button. Connect exchanges the entered code for a configuration, saves
 * it and asks for a restart. The connecting and needsReload fields are shared across repeated
 * button presses.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace ZenraLor.Loyalty
{
    /// <summary>
    /// Загрузка конфигурации при старте плагина. Если конфигурация уже есть, публикуется локатор
    /// связи; если нет, в меню плагинов добавляется кнопка подключения по коду, после которого
    /// конфигурация сохраняется и требуется перезапуск iikoFront.
    /// </summary>
    internal sealed class ConnectionStartup
    {
        private const string Caption = "Подключить ZenraLor";
        private readonly string stable, legacy, deviceDirectory;
        private readonly Guid terminal;
        /// <summary>
        /// This is 0 or 1 and is set through Interlocked, so a press during a running connection
        /// returns immediately.
        /// </summary>
        private int connecting;
        /// <summary>
        /// Once a configuration is saved, later presses only repeat the restart message instead of
        /// connecting again.
        /// </summary>
        private bool needsReload;

        private ConnectionStartup(string stable, string legacy, Guid terminal)
        {
            this.stable = stable;
            this.legacy = legacy;
            this.terminal = terminal;
            deviceDirectory = Path.Combine(stable, ".connection");
        }

        internal static Config Load(string legacy, Disposables subscriptions)
        {
            string stable = PrivateStorage.DirectoryPath(PluginContext.Integration.GetConfigsDirectoryPath(), false);
            var loaded = Config.Load(stable, legacy);
            var host = PluginContext.Operations.GetHostTerminal();
            var terminal = host.Id;
            if (terminal == Guid.Empty) throw new InvalidOperationException("connection_terminal_identity_invalid");
            var startup = new ConnectionStartup(stable, legacy, terminal);
            if (loaded != null) {
                // The fingerprint is read before publishing. When it is null, the locator is
                // published again after ObserveConfigured, so the second write records the binding
                // as it stands after that call.
                string beforePublication = ConnectionClient.BindingFingerprint(startup.deviceDirectory, terminal);
                ConnectionLocator.Publish(stable, legacy, terminal);
                ConnectionClient.ObserveConfigured(startup.deviceDirectory, terminal);
                if (beforePublication == null)
                    ConnectionLocator.Publish(stable, legacy, terminal);
                return loaded;
            }
            // These checks run before the locator and button exist, so an inconsistent
            // installation makes Load throw.
            startup.RequireSafeConnection();
            ConnectionLocator.Publish(stable, legacy, terminal);
            // The button subscription joins the caller's Disposables; the null return means no
            // configuration is loaded yet.
            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(Caption, (action) => startup.Connect(action.Item1)));
            return null;
        }

        private void RequireSafeConnection()
        {
            string local = PrivateStorage.DirectoryPath(Bonuses.OutboxDir(), false);
            try {
                // Any entry in the outbox directory means journals exist without a configuration;
                // a missing directory counts as empty.
                if (Directory.EnumerateFileSystemEntries(local).Any()) throw new InvalidOperationException("connection_journals_without_config");
            } catch (DirectoryNotFoundException) { }
            if (PrivateStorage.Read(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ZenraLor", "installation", "device.json")) != null)
                throw new InvalidOperationException("connection_installation_without_config");
            ConnectionClient.RequirePendingBinding(deviceDirectory, terminal);
        }

        private void Connect(IViewManager view)
        {
            // Exchange returns the previous value, so a non-zero result means another Connect is
            // already running.
            if (Interlocked.Exchange(ref connecting, 1) != 0) return;
            try {
                if (needsReload) { ShowReload(view); return; }
                using (Config.BeginEnrollment(stable, legacy)) {
                    // The checks are repeated inside the enrollment scope because state can change
                    // between startup and the button press.
                    RequireSafeConnection();
                    string code = view.ShowKeyboard(Caption, "", false, 2048, false, true, "Подключить", "Отмена");
                    // A null from the keyboard means cancel; nothing is saved, and the finally
                    // block still clears the guard.
                    if (code == null) return;
                    var client = new ConnectionClient(new Uri("https://app.loyalty-service.example"), deviceDirectory, Identity(terminal));
                    var result = client.Connect(code);
                    Config.Save(stable, result.ConfigJson);
                    // needsReload is set right after Save and before MarkConfigured and Publish,
                    // so a failure in either of those shows the restart message instead of the
                    // error popup.
                    needsReload = true;
                    client.MarkConfigured();
                    ConnectionLocator.Publish(stable, legacy, terminal);
                }
                ShowReload(view);
            } catch (InvalidOperationException exception) when (exception.Message == "configuration_already_present") {
                needsReload = true; ShowReload(view);
            } catch (Exception) {
                PluginContext.Log.Warn(needsReload ? "ZenraLor connection: connection_requires_reload" : "ZenraLor connection: connection_not_completed");
                if (needsReload) ShowReload(view);
                else view.ShowErrorPopup("Не удалось подключить ZenraLor. Проверьте код и повторите. Если подключение уже было настроено, восстановите его перед повтором.");
            } finally {
                Interlocked.Exchange(ref connecting, 0);
            }
        }

        private static void ShowReload(IViewManager view)
        {
            view.ShowOkPopup("ZenraLor", "Подключение сохранено. Перезапустите iikoFront, чтобы начать работу.");
        }

        /// <summary>
        /// Идентичность хоста для подключения: версия iikoFront, имя API и версия сборки SDK,
        /// SHA-256 файла сборки SDK, идентификатор терминала и результат проверки SDK.
        /// </summary>
        internal static ConnectionHostIdentity Identity(Guid terminal)
        {
            var sdk = typeof(PluginContext).Assembly;
            var name = sdk.GetName();
            if (!name.Name.StartsWith("Resto.Front.Api.", StringComparison.Ordinal) || string.IsNullOrEmpty(sdk.Location)) throw new InvalidOperationException("connection_sdk_identity_unavailable");
            string hash;
            // The file hash becomes lowercase hex without dashes; for example, the bytes 0xAB 0x01
            // give "ab01". The check above requires a non-empty assembly location.
            using (var file = File.OpenRead(sdk.Location)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            return new ConnectionHostIdentity(PluginContext.Integration.GetApplicationVersion(), name.Name.Substring("Resto.Front.Api.".Length), name.Version.ToString(4), hash, terminal, FrontHostContracts.VerifySdk(sdk));
        }
    }
}
