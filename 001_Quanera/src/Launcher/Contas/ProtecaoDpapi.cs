/*
 * Encrypts and decrypts a session secret with the Windows data protection API through P/Invoke,
 * returning Base64 text. Proteger and Desproteger both go through Transformar, which copies the
 * input and a fixed entropy into unmanaged blobs, calls CryptProtectData or CryptUnprotectData,
 * and copies the output out. It then wipes and frees every buffer. Off Windows, on null or empty
 * input, on bad Base64 or on a failed call, both methods return null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Quanera.Launcher.Contas
{
    // Protege o segredo da sessão com o DPAPI do Windows (CryptProtectData).
    public sealed class ProtecaoDpapi : IProtecaoSegredo
    {
        /// <summary>
        /// Makes the call fail rather than show any prompt to the user.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        /// <summary>
        /// The same bytes go to both protect and unprotect, so a protected value opens only with
        /// this entropy.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("Quanera.Launcher.Sessao.v1");

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn, string szDataDescr, ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Only the platform is checked; a missing library is caught later as DllNotFoundException.
        /// </summary>
        public bool Disponivel =>
            Environment.OSVersion.Platform == PlatformID.Win32NT;

        public string Proteger(string segredo)
        {
            if (!Disponivel || segredo == null) return null;
            try
            {
                var cifrado = Transformar(Encoding.UTF8.GetBytes(segredo), proteger: true);
                return cifrado == null ? null : Convert.ToBase64String(cifrado);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException ||
                                      e is FormatException) { return null; }
        }

        public string Desproteger(string protegido)
        {
            // An empty string also yields null, just like a missing value.
            if (!Disponivel || string.IsNullOrEmpty(protegido)) return null;
            try
            {
                var aberto = Transformar(Convert.FromBase64String(protegido), proteger: false);
                return aberto == null ? null : Encoding.UTF8.GetString(aberto);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException ||
                                      e is FormatException) { return null; }
        }

        private static DATA_BLOB Alocar(byte[] dados)
        {
            // Max(1) gives empty input a valid pointer while cbData stays 0.
            var blob = new DATA_BLOB { cbData = dados.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, dados.Length)) };
            Marshal.Copy(dados, 0, blob.pbData, dados.Length);
            return blob;
        }

        private static void Liberar(ref DATA_BLOB blob)
        {
            if (blob.pbData == IntPtr.Zero) return;
            // Havia segredo aqui: zera antes de devolver a memória ao alocador.
            for (int i = 0; i < blob.cbData; i++)
            {
                Marshal.WriteByte(blob.pbData, i, 0);
            }
            Marshal.FreeHGlobal(blob.pbData);
            // Resetting the pointer makes a second Liberar return early instead of freeing again.
            blob.pbData = IntPtr.Zero;
        }

        private static byte[] Transformar(byte[] entrada, bool proteger)
        {
            var dentro = Alocar(entrada);
            var entropia = Alocar(Entropia);
            var fora = new DATA_BLOB();
            try
            {
                var ok = proteger
                    ? CryptProtectData(ref dentro, "Quanera", ref entropia, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, ref fora)
                    : CryptUnprotectData(ref dentro, IntPtr.Zero, ref entropia, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, ref fora);
                // On failure the finally block still wipes and frees everything before null is
                // returned.
                if (!ok || fora.pbData == IntPtr.Zero) return null;

                var resultado = new byte[fora.cbData];
                Marshal.Copy(fora.pbData, resultado, 0, fora.cbData);
                return resultado;
            }
            finally
            {
                Liberar(ref dentro);
                Liberar(ref entropia);
                // The output buffer is allocated by the API, so it is released with LocalFree, not
                // FreeHGlobal, and wiped first because after unprotect it holds plaintext.
                if (fora.pbData != IntPtr.Zero)
                {
                    for (int i = 0; i < fora.cbData; i++)
                    {
                        Marshal.WriteByte(fora.pbData, i, 0);
                    }
                    LocalFree(fora.pbData);
                }
            }
        }

        /// <summary>
        /// Sequential layout matches the native DATA_BLOB: a length followed by a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }
    }
}
