using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Mankala
{
    internal static class Updater
    {
        private static readonly string Base =
            Environment.GetEnvironmentVariable("MANKALA_UPDATE_URL") ?? "http://203.0.113.10:20000/update/";
        private static bool checking;

        public static void Cleanup()
        {
            try
            {
                string old = Application.ExecutablePath + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception) { }
            try
            {
                string stale = Path.Combine(Program.Root, "update");
                if (Directory.Exists(stale)) Directory.Delete(stale, true);
            }
            catch (Exception) { }
        }

        /// <summary>Asks the server whether a newer version exists and, if the player agrees, downloads it and
        /// restarts into it. <paramref name="manual"/> reports "you are up to date" too and starts without the
        /// extra delay; the automatic check waits a moment first and stays quiet. Never throws.</summary>
        public static async void Check(GameForm form, bool manual = false)
        {
            bool offered = false;
            // Only one check runs at a time; a second call while one is in flight returns at once
            // without any message.
            if (checking) return;
            checking = true;
            try
            {
                if (!manual) await Task.Delay(2500); // let the game window finish loading first
                string json;
                // The metadata fetch runs off the UI thread; the code after each await resumes on
                // the UI thread, so touching the form is allowed.
                try { json = await Task.Run(() => GetText(Base + "latest.json")); }
                catch (Exception)
                {
                    if (manual && !form.IsDisposed)
                        form.UpdateInfo("Не вдалося зв’язатися з сервером оновлень. Перевірте інтернет і спробуйте ще раз.",
                                        "Could not reach the update server. Check the internet connection and try again.",
                                        "Güncelleme sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edip tekrar deneyin.");
                    return;
                }
                string version = Field(json, "version");
                string sha = Field(json, "sha256");
                string sig = Field(json, "sig");
                long size; var upToDate = "У вас найновіша версія Манкали (" + Program.Version + ").";
                var upToDateEn = "You have the latest version of Mancala (" + Program.Version + ").";
                var upToDateTr = "Mangala’nın en yeni sürümü sizde (" + Program.Version + ").";
                // Missing fields or a size outside 1 to 50000000 bytes are treated as "no update",
                // not as an error.
                if (version == null || sha == null || sig == null || !long.TryParse(Field(json, "size"), out size) || size <= 0 || size > 50000000)
                {
                    if (manual && !form.IsDisposed) form.UpdateInfo(upToDate, upToDateEn, upToDateTr);
                    return;
                }
                // The signature is checked over the validated size too (mankala-update|version|size|sha256),
                // so a man-in-the-middle cannot fake the integrity info or strand the player on a partial
                // download of a bigger file (the downloader reads no more than the checked size either).
                if (!Verify("mankala-update|" + version + "|" + size + "|" + sha, sig))
                {
                    if (manual && !form.IsDisposed)
                        form.UpdateInfo("Оновлення на сервері не пройшло перевірку підпису, тож його не встановлено.",
                                        "The update on the server failed the signature check, so it was not installed.",
                                        "Sunucudaki güncelleme imza denetiminden geçemedi, bu yüzden kurulmadı.");
                    return;
                }
                Version remote, local;
                // The version is checked only after the signature, so an unsigned higher number is
                // never offered.
                if (!Version.TryParse(version, out remote) || !Version.TryParse(Program.Version, out local) || remote <= local)
                {
                    if (manual && !form.IsDisposed) form.UpdateInfo(upToDate, upToDateEn, upToDateTr);
                    return;
                }
                // IsDisposed is checked after every await because the player may close the window
                // during the delay or the download.
                if (form.IsDisposed || !form.AskUpdate(version)) return; // the player said not now
                offered = true;

                // The download goes to the update folder that Cleanup deletes on the next start.
                string tmp = Path.Combine(Program.Root, "update", "Mankala-" + version + ".exe");
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                await Task.Run(() => Download(Base + "Mankala.exe", tmp, size, sha));
                Install(tmp, form);
            }
            catch (Exception e)
            {
                // A failure once the player has agreed (or after "check now") is reported on the game
                // window; a background check that fails stays quiet. Install() closes the window on
                // success, so it never reaches here.
                if (offered || manual)
                    if (!form.IsDisposed) form.UpdateFailed(e.Message);
            }
            finally { checking = false; }
        }

        private static string GetText(string url)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 8000; r.ReadWriteTimeout = 8000;
            r.UserAgent = "Mankala/" + Program.Version + " (r2)";
            r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var resp = r.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var buf = new char[8192];
                // Only the first 8192 characters are read; a longer reply is cut off and its later
                // fields are not found.
                int n = rd.ReadBlock(buf, 0, buf.Length);
                return new string(buf, 0, n);
            }
        }

        private static void Download(string url, string path, long size, string sha)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 15000; r.ReadWriteTimeout = 30000;
            r.UserAgent = "Mankala/" + Program.Version + " (r2)";
            r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var resp = r.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var dst = File.Create(path))
            using (var h = SHA256.Create())
            {
                var buf = new byte[65536];
                long total = 0; int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    // Reading stops as soon as the stream exceeds the signed size, so an oversized
                    // reply never fills the disk.
                    if (total > size) throw new IOException("file is larger than expected");
                    h.TransformBlock(buf, 0, n, null, 0);
                    dst.Write(buf, 0, n);
                }
                h.TransformFinalBlock(buf, 0, 0);
                string got = BitConverter.ToString(h.Hash).Replace("-", "").ToLowerInvariant();
                // A short download or a hash mismatch throws, and the partial file is left for
                // Cleanup to remove.
                if (total != size || got != sha.ToLowerInvariant()) throw new IOException("the downloaded file is damaged");
            }
        }

        /// <summary>Swaps the downloaded executable into place and restarts. The old exe is renamed first
        /// (rename works even while it runs), then the new one takes its name. Worst case the restart relaunches
        /// the same version - safe and harmless.</summary>
        private static void Install(string newExe, GameForm form)
        {
            string current = Application.ExecutablePath;
            string backup = current + ".old";
            string launch = current;
            try
            {
                if (File.Exists(backup)) File.Delete(backup);
                // Renaming the running exe is allowed on Windows while overwriting it is not, so
                // the move must come before the copy.
                File.Move(current, backup);
                File.Copy(newExe, current);
            }
            catch (Exception)
            {
                // Never leave the player without a working game: put the previous exe back and run the fresh
                // download instead.
                try { if (!File.Exists(current) && File.Exists(backup)) File.Move(backup, current); } catch (Exception) { }
                // If the swap failed, the downloaded copy is started from the update folder
                // instead.
                launch = newExe;
            }
            // The new process gets this process id after "--after-update".
            Process.Start(new ProcessStartInfo(launch, "--after-update " + Process.GetCurrentProcess().Id) {
                UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launch)
            });
            form.Close();
        }

        private static string Field(string json, string name)
        {
            // The pattern matches the first occurrence of the name anywhere in the text, quoted or
            // not, and stops at the first character outside the allowed set.
            var m = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"?([A-Za-z0-9+/=._-]+)\"?");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static bool Verify(string message, string sigB64)
        {
            try
            {
                string xml;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("pubkey"))
                using (var rd = new StreamReader(s)) xml = rd.ReadToEnd();
                using (var key = new RSACryptoServiceProvider())
                {
                    key.FromXmlString(xml);
                    // Any failure, including a missing resource, bad base64 or a malformed key,
                    // counts as an invalid signature.
                    return key.VerifyData(Encoding.UTF8.GetBytes(message), "SHA256", Convert.FromBase64String(sigB64));
                }
            }
            catch (Exception) { return false; }
        }
    }
}
