/*
 * Holds the JSON shape of one remembered account and its last character, using snake_case property
 * names. A new object starts with empty strings, the role "player" and a non-null
 * UltimoPersonagem. Its key comes from the email and the PBE flag and is never serialized.
 */
using Newtonsoft.Json;

namespace Quanera.Launcher.Contas
{
    /// <summary>Uma entrada de contas.json: a conta lembrada e, no máximo, uma credencial protegida.</summary>
    public sealed class ContaSalva
    {
        [JsonProperty("email")] public string Email { get; set; } = "";
        [JsonProperty("pbe")] public bool Pbe { get; set; }
        [JsonProperty("conta_id")] public string ContaId { get; set; } = "";
        [JsonProperty("papel")] public string Papel { get; set; } = "player";
        /// <summary>
        /// Nullable, so an absent value stays distinct from false.
        /// </summary>
        [JsonProperty("acesso_pbe")] public bool? AcessoPbe { get; set; }
        [JsonProperty("ultimo_uso")] public long UltimoUsoUnix { get; set; }
        /// <summary>
        /// Empty when no protected credential is stored; the same holds for RefreshProtegido.
        /// </summary>
        [JsonProperty("jeton_protegido")] public string JetonProtegido { get; set; } = "";
        [JsonProperty("jeton_expira")] public long JetonExpiraUnix { get; set; }
        [JsonProperty("refresh_protegido")] public string RefreshProtegido { get; set; } = "";
        [JsonProperty("refresh_expira")] public long RefreshExpiraUnix { get; set; }
        [JsonProperty("ultimo_personagem")] public UltimoPersonagem UltimoPersonagem { get; set; } = new UltimoPersonagem();

        /// <summary>
        /// Computed on each read from Email and Pbe, so it always follows them and is never written
        /// to JSON.
        /// </summary>
        [JsonIgnore] public string Chave => GerenciadorContas.Chave(Email, Pbe);
    }

    public sealed class UltimoPersonagem
    {
        [JsonProperty("nome")] public string Nome { get; set; } = "";
        [JsonProperty("classe")] public string Classe { get; set; } = "";
        [JsonProperty("nivel")] public int Nivel { get; set; }
        [JsonProperty("retrato")] public string Retrato { get; set; } = "";
    }
}
