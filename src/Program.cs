/*
 * Finds an installer engine and a small key=value text block appended to the running setup
 * executable, checks the trailer that describes them, and copies the engine out while hashing it.
 * Read parses the trailer and metadata once and returns a Payload holding offsets and build
 * details, or null when the file has no usable attachment. ExtractEngine is called on that result
 * afterwards and reopens the file by its stored path. Text supplies every wizard string in Russian
 * or English, choosing on each property read from the Ru flag, and ExtractEngine reports damage
 * with Text.Broken. Program.Main does both on the executable's own file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace V2pnSetup
{
    /// <summary>
    /// Start of the setup executable: reads the attachment of its own file and copies the engine
    /// out to the path given as the first argument, or to a new temporary file.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Payload payload = Payload.Read(Environment.ProcessPath);
            if (payload == null)
            {
                Console.Error.WriteLine(Text.Broken);
                return 1;
            }
            Console.WriteLine(Text.WindowTitle + " " + payload.Version + " " + payload.Arch);
            string target = args.Length > 0 ? args[0] : Path.GetTempFileName();
            try
            {
                payload.ExtractEngine(target);
            }
            catch (InvalidDataException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            Console.WriteLine(target);
            return 0;
        }
    }

    /// <summary>
    /// Чтение прицепленной памяти установщика.
    ///
    /// В конец setup.exe дописаны движок и текстовая полезная нагрузка,
    /// exe по-прежнему открывается как программа.
    ///
    /// В конце:  24 байта  длина_движка(8) | длина_полезной_нагрузки(8) | метка
    /// Перед ними — полезная нагрузка (строки ключ=значение), перед ней — движок.
    /// </summary>
    internal sealed class Payload
    {
        /// <summary>
        /// Eight ASCII bytes expected at the very end of the executable, after the two lengths; a
        /// file whose last bytes differ is treated as having no attachment.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("V2PNSTP1");
        /// <summary>
        /// Two 8-byte lengths plus the 8-byte marker.
        /// </summary>
        private const int TrailerSize = 24;

        /// <summary>
        /// The executable that Read opened; ExtractEngine reopens this same file, so the offsets
        /// below only hold while its content is unchanged.
        /// </summary>
        public string Path { get; private set; }
        /// <summary>
        /// Absolute byte position of the engine's first byte inside the executable.
        /// </summary>
        public long EngineOffset { get; private set; }
        public long EngineLength { get; private set; }

        public string Version { get; private set; }
        public string Arch { get; private set; }
        /// <summary>
        /// Lower-case hex digest from the metadata, compared as a string with the hash computed
        /// during extraction.
        /// </summary>
        public string Sha256 { get; private set; }

        /// <summary>
        /// Returns null when the file is too short, lacks the marker or has lengths that don't fit;
        /// open and read errors propagate as exceptions.
        /// </summary>
        public static Payload Read(string exe)
        {
            using (var stream = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A file shorter than the trailer cannot hold one, so it is rejected before
                // seeking backwards.
                if (stream.Length < TrailerSize) return null;

                var trailer = new byte[TrailerSize];
                // The negative offset from the end puts the stream on the first trailer byte.
                stream.Seek(-TrailerSize, SeekOrigin.End);
                ReadExactly(stream, trailer);

                // The marker occupies trailer bytes 16 to 23, after the engine and payload
                // lengths.
                for (int i = 0; i < Magic.Length; i++)
                    if (trailer[16 + i] != Magic[i]) return null;

                // BitConverter reads in the machine's byte order, so the lengths must have been
                // written in that same order.
                long engineLength = BitConverter.ToInt64(trailer, 0);
                long payloadLength = BitConverter.ToInt64(trailer, 8);
                // Both regions are found by walking back from the trailer: for a 10,000,000-byte
                // file with payloadLength 100 and engineLength 9,000,000, payloadStart is
                // 10,000,000 - 24 - 100 = 9,999,876 and engineOffset is 9,999,876 - 9,000,000 =
                // 999,876.
                long payloadStart = stream.Length - TrailerSize - payloadLength;
                long engineOffset = payloadStart - engineLength;

                // The metadata is capped at 64 KiB, and engineOffset must stay above zero so the
                // engine starts after the first byte of the file, leaving room for the executable
                // itself.
                if (payloadLength <= 0 || payloadLength > 0x10000
                    || engineLength <= 0 || engineOffset <= 0) return null;

                // The cap checked above bounds this allocation at 65,536 bytes.
                var payload = new byte[payloadLength];
                stream.Seek(payloadStart, SeekOrigin.Begin);
                ReadExactly(stream, payload);

                // Keys match regardless of case, so "Version" and "version" are the same key; a
                // repeated key keeps its last value.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Splitting on '\n' alone leaves any '\r' at line ends, which the Trim calls below
                // remove.
                foreach (string line in Encoding.UTF8.GetString(payload)
                    .Split(new[] { '\n' }))
                {
                    int eq = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped; only the first '='
                    // splits, so a value may itself contain '='.
                    if (eq > 0)
                        values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }

                string version, arch, sha;
                values.TryGetValue("version", out version);
                values.TryGetValue("arch", out arch);
                values.TryGetValue("sha256", out sha);

                // Missing keys fall back to version "0.0.0" and arch "x64"; a missing sha256
                // becomes an empty string, which fails ExtractEngine's 64-character check.
                return new Payload
                {
                    Path = exe,
                    EngineOffset = engineOffset,
                    EngineLength = engineLength,
                    Version = version ?? "0.0.0",
                    Arch = arch ?? "x64",
                    Sha256 = (sha ?? string.Empty).ToLowerInvariant()
                };
            }
        }

        /// <summary>
        /// Пишет движок в target и сверяет его SHA-256 с записанным при сборке.
        /// </summary>
        public void ExtractEngine(string target)
        {
            // A new read-only stream is opened because Read closed its own; FileMode.Create
            // truncates any existing target file, and FileShare.None keeps other processes from
            // opening it while the engine is written.
            using (var source = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dest = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var hash = SHA256.Create())
            {
                source.Seek(EngineOffset, SeekOrigin.Begin);
                // Copies in 1 MiB chunks.
                var buffer = new byte[1 << 20];
                long left = EngineLength;
                while (left > 0)
                {
                    // Capping each read at left stops the last read at the engine's end, so the
                    // metadata and trailer are never copied; the cast to int cannot overflow
                    // because the minimum never exceeds 1,048,576.
                    int read = source.Read(buffer, 0,
                        (int)Math.Min(buffer.Length, left));
                    // A zero read before EngineLength bytes are copied means the file is shorter
                    // than the trailer claims, reported as a damaged installer.
                    if (read <= 0) throw new InvalidDataException(Text.Broken);
                    dest.Write(buffer, 0, read);
                    // Each chunk is hashed exactly as it was written, so the digest covers the
                    // bytes that reached the target.
                    hash.TransformBlock(buffer, 0, read, null, 0);
                    left -= read;
                }
                // An empty final block completes the hash so that Hash can be read.
                hash.TransformFinalBlock(new byte[0], 0, 0);

                // Formats the 32-byte digest as 64 lower-case hex characters, the same form Read
                // stores in Sha256.
                string actual = BitConverter.ToString(hash.Hash)
                    .Replace("-", string.Empty).ToLowerInvariant();
                // The length check rejects a missing or malformed digest before any comparison, so
                // extraction succeeds only on an exact 64-character match.
                if (Sha256.Length != 64 || actual != Sha256)
                    throw new InvalidDataException(Text.Broken);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so this loops until the buffer is
        /// full and throws EndOfStreamException if the stream ends first.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read <= 0) throw new EndOfStreamException();
                total += read;
            }
        }
    }

    /// <summary>
    /// Подписи на двух языках: по <see cref="Ru"/> берётся ru или en.
    /// </summary>
    internal static class Text
    {
        /// <summary>
        /// Initialised from the UI culture when Text is first used; because it is settable,
        /// changing it later switches every string read afterwards to the other language.
        /// </summary>
        public static bool Ru { get; set; } = IsRussian(CultureInfo.CurrentUICulture);

        private static bool IsRussian(CultureInfo culture)
        {
            string iso = culture.TwoLetterISOLanguageName;
            // Russian is also chosen for Ukrainian, Belarusian and Kazakh interfaces; any other
            // language gets English.
            return iso == "ru" || iso == "uk" || iso == "be" || iso == "kk";
        }

        /// <summary>
        /// Both strings are built on every call and one is picked, so the result always follows the
        /// current value of Ru.
        /// </summary>
        private static string T(string ru, string en) { return Ru ? ru : en; }

        // --- Обложка мастера ----------------------------------------------
        public static string WindowTitle { get { return T("Установка V2pn", "V2pn setup"); } }
        public static string UninstallTitle { get { return T("Удаление V2pn", "Remove V2pn"); } }
        public static string MapCaption { get { return T("Xray, sing-box и mihomo внутри", "Xray, sing-box and mihomo inside"); } }
        public static string Footer { get { return T("GPL-3.0 · на основе v2rayN", "GPL-3.0 · based on v2rayN"); } }

        // --- Стартовая страница -------------------------------------------
        public static string EyebrowInstall { get { return T("УСТАНОВКА", "INSTALL"); } }
        public static string EyebrowUpdate { get { return T("ОБНОВЛЕНИЕ", "UPDATE"); } }
        public static string EyebrowReinstall { get { return T("ПЕРЕУСТАНОВКА", "REINSTALL"); } }
        public static string Tagline
        {
            get { return T("Простой VPN-клиент для Windows. Серверы и подписки из v2rayN работают как есть.",
                           "A simple VPN client for Windows. Servers and subscriptions from v2rayN work as they are."); }
        }
        /// <summary>
        /// The installed version is inserted exactly as passed, in either language.
        /// </summary>
        public static string UpdateTagline(string from)
        {
            return T("Сейчас установлена версия " + from + ". Серверы, подписки и настройки останутся на месте.",
                     "Version " + from + " is installed now. Servers, subscriptions and settings stay as they are.");
        }
        public static string ReinstallTagline
        {
            get { return T("Эта версия уже установлена. Файлы программы будут записаны заново, серверы и настройки останутся.",
                           "This version is already installed. The program's files are written again; servers and settings stay."); }
        }
        public static string Folder { get { return T("Папка", "Folder"); } }
        public static string Change { get { return T("Изменить", "Change"); } }
        public static string DesktopShortcut { get { return T("Ярлык на рабочем столе", "Desktop shortcut"); } }
        public static string ImportV2rayN { get { return T("Перенести серверы и настройки из v2rayN", "Move servers and settings over from v2rayN"); } }
        public static string ImportV2rayNHint { get { return T("Если он есть на этом компьютере", "If it is on this computer"); } }
        public static string Install { get { return T("Установить", "Install"); } }
        public static string Update { get { return T("Обновить", "Update"); } }
        public static string Reinstall { get { return T("Переустановить", "Reinstall"); } }
        public static string NoAdmin { get { return T("Без прав администратора, только для вас", "No administrator rights, for you only"); } }

        public static string PickFolder { get { return T("Куда установить V2pn", "Where to install V2pn"); } }

        // --- Проверка папки -----------------------------------------------
        public static string NoAccess
        {
            get { return T("В эту папку нельзя записывать без прав администратора. Выберите папку в своём профиле, например в «Документах».",
                           "This folder cannot be written to without administrator rights. Choose a folder in your profile, for example in Documents."); }
        }
        /// <summary>
        /// need is inserted as passed, so the caller formats both the size and its unit.
        /// </summary>
        public static string NoSpace(string need)
        {
            return T("На диске не хватает места: нужно около " + need + ".",
                     "Not enough disk space: about " + need + " is needed.");
        }
        public static string WrongArch
        {
            get { return T("Этот установщик для Windows на ARM. Для этого компьютера нужен V2pn-windows-x64-setup.exe.",
                           "This installer is for Windows on ARM. This computer needs V2pn-windows-x64-setup.exe."); }
        }
        /// <summary>
        /// Used by ExtractEngine on a short read or a hash mismatch.
        /// </summary>
        public static string Broken
        {
            get { return T("Файл установщика повреждён. Скачайте его заново.",
                           "The installer file is damaged. Download it again."); }
        }

        // --- Запущенный V2pn ----------------------------------------------
        public static string RunningTitle { get { return T("Закройте V2pn", "Quit V2pn"); } }
        public static string RunningBody
        {
            get { return T("V2pn сейчас запущен. Нажмите на его значок в трее и выберите «Выход»: системный прокси вернётся как был, и установка продолжится сама.",
                           "V2pn is running. Click its tray icon and choose Exit: the system proxy is put back, and setup goes on by itself."); }
        }
        public static string RunningBodyUninstall
        {
            get { return T("V2pn сейчас запущен. Нажмите на его значок в трее и выберите «Выход»: системный прокси вернётся как был, и удаление продолжится само.",
                           "V2pn is running. Click its tray icon and choose Exit: the system proxy is put back, and removal goes on by itself."); }
        }
        public static string Waiting { get { return T("Жду, пока V2pn закроется…", "Waiting for V2pn to quit…"); } }
        public static string Cancel { get { return T("Отмена", "Cancel"); } }

        // --- Свежее уже стоит ---------------------------------------------
        public static string NewerTitle { get { return T("Уже стоит версия новее", "A newer version is installed"); } }
        /// <summary>
        /// installed and own are inserted as given; this text does no version comparison itself.
        /// </summary>
        public static string NewerBody(string installed, string own)
        {
            return T("Установлен V2pn " + installed + ", а этот установщик ставит " + own + ". Обычно это не нужно: V2pn обновляется сам.",
                     "V2pn " + installed + " is installed, and this installer has " + own + ". That is rarely needed: V2pn updates itself.");
        }
        public static string InstallOlder { get { return T("Всё равно поставить", "Install it anyway"); } }
        public static string Close { get { return T("Закрыть", "Close"); } }

        // --- Установка ----------------------------------------------------
        public static string Installing { get { return T("Устанавливаю V2pn", "Installing V2pn"); } }
        public static string Updating { get { return T("Обновляю V2pn", "Updating V2pn"); } }
        public static string StepPrepare { get { return T("Готовлю файлы…", "Preparing files…"); } }
        public static string StepFiles { get { return T("Копирую файлы…", "Copying files…"); } }
        public static string StepFinish { get { return T("Ярлыки и последние штрихи…", "Shortcuts and final touches…"); } }
        public static string ProgressHint { get { return T("Это займёт меньше минуты.", "This takes less than a minute."); } }
        public static string DoneTitle { get { return T("V2pn установлен", "V2pn is installed"); } }
        public static string DoneUpdatedTitle { get { return T("V2pn обновлён", "V2pn is updated"); } }
        public static string DoneBody { get { return T("Он есть в меню «Пуск». Дальше V2pn обновляется сам.", "You will find it in the Start menu. From now on V2pn updates itself."); } }
        public static string Open { get { return T("Открыть V2pn", "Open V2pn"); } }
        public static string ErrorTitle { get { return T("Не получилось установить", "Setup did not finish"); } }
        public static string ErrorUninstallTitle { get { return T("Не получилось удалить", "Removal did not finish"); } }
        public static string ErrorBody { get { return T("Ничего не сломалось: прежние файлы на месте.", "Nothing is broken: the previous files are in place."); } }
        public static string Retry { get { return T("Повторить", "Try again"); } }
        public static string ShowLog { get { return T("Открыть журнал", "Open the log"); } }
        /// <summary>
        /// The exit code is shown as a decimal number in either language.
        /// </summary>
        public static string EngineFailed(int code)
        {
            return T("Установщик завершился с кодом " + code + ".",
                     "The installer stopped with code " + code + ".");
        }

        // --- Удаление -----------------------------------------------------
        public static string UninstallEyebrow { get { return T("УДАЛЕНИЕ", "REMOVE"); } }
        public static string UninstallQuestion { get { return T("Удалить V2pn?", "Remove V2pn?"); } }
        public static string UninstallBody
        {
            get { return T("Программа, ярлыки, автозапуск и ссылки v2pn:// будут удалены.",
                           "The program, its shortcuts, the start at sign-in and v2pn:// links are removed."); }
        }
        public static string RemoveData { get { return T("Удалить и серверы с настройками", "Remove servers and settings too"); } }
        public static string RemoveDataHint { get { return T("Иначе они останутся для следующей установки", "Otherwise they stay for the next install"); } }
        public static string Remove { get { return T("Удалить", "Remove"); } }
        public static string Removing { get { return T("Удаляю V2pn", "Removing V2pn"); } }
        public static string RemovedTitle { get { return T("V2pn удалён", "V2pn is removed"); } }
        public static string RemovedKept { get { return T("Серверы и настройки сохранены: при следующей установке они вернутся.", "Servers and settings are kept: the next install brings them back."); } }
        public static string RemovedAll { get { return T("С этого компьютера убрано всё, что ставил V2pn.", "Everything V2pn put on this computer is gone."); } }
        public static string NotInstalled { get { return T("V2pn не найден на этом компьютере.", "V2pn is not installed on this computer."); } }
    }
}
