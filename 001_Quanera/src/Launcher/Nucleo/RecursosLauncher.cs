using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// Catálogo dos recursos do launcher (fontes, músicas, tabelas de idioma) por caminho, como
    /// "Idiomas/en". Sem catálogo definido, lê a pasta Recursos ao lado do assembly: só as tabelas
    /// de texto (caminho + ".txt"); fontes e músicas ficam ausentes.
    /// </summary>
    public class RecursosLauncher : ScriptableObject
    {
        [Serializable]
        public class Entrada
        {
            public string Caminho;
            public UnityEngine.Object Recurso;
        }

        [SerializeField] private List<Entrada> entradas = new List<Entrada>();

        private static RecursosLauncher _atual;

        public static void Definir(RecursosLauncher catalogo) { _atual = catalogo; }

        /// <summary>The resource at that path as a T, or null when absent.</summary>
        public static T Carregar<T>(string caminho) where T : UnityEngine.Object
        {
            if (_atual != null)
            {
                foreach (var e in _atual.entradas)
                    if (e != null && e.Caminho == caminho && e.Recurso is T t) return t;
                return null;
            }
            if (typeof(T) != typeof(TextAsset)) return null;
            var local = typeof(RecursosLauncher).Assembly.Location;
            var pasta = string.IsNullOrEmpty(local) ? AppContext.BaseDirectory : Path.GetDirectoryName(local);
            var arquivo = Path.Combine(pasta, "Recursos", caminho + ".txt");
            try { return File.Exists(arquivo) ? new TextAsset(File.ReadAllText(arquivo, Encoding.UTF8)) as T : null; }
            catch (IOException) { return null; }
        }
    }
}
