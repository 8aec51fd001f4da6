/*
 * Data contracts for server responses, filled by Newtonsoft.Json, which maps each lower-case wire
 * key to a property through JsonProperty. Response classes derive from RespostaSimples and nest
 * item types such as Novidade, NotasDeVersao and EstadoServidor. Collection properties start as
 * empty instances, so a response that omits the key leaves an empty list or dictionary instead of
 * null. The staff flag of EstadoServidor is read through BoolFlexivel, which accepts several
 * boolean encodings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Quanera.Launcher.Rede.Contratos
{
    public sealed class RespostaEstadoPedido : RespostaSimples
    {
        [JsonProperty("status")]
        public string? Estado { get; set; }
    }

    public sealed class RespostaNovidades : RespostaSimples
    {
        [JsonProperty("novidades")]
        public List<Novidade> Novidades { get; set; } = new List<Novidade>();
    }

    public sealed class Novidade
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("topico")]
        public long Topico { get; set; }

        [JsonProperty("data")]
        public string? Data { get; set; }

        [JsonProperty("titulo")]
        public string? Titulo { get; set; }

        [JsonProperty("resumo")]
        public string? Resumo { get; set; }

        [JsonProperty("corpo")]
        public List<string> Corpo { get; set; } = new List<string>();

        [JsonProperty("traducoes")]
        public Dictionary<string, TraducaoNovidade> Traducoes { get; set; } =
            new Dictionary<string, TraducaoNovidade>();
    }

    public sealed class TraducaoNovidade
    {
        [JsonProperty("titulo")]
        public string? Titulo { get; set; }

        [JsonProperty("resumo")]
        public string? Resumo { get; set; }
    }

    public sealed class RespostaNotas : RespostaSimples
    {
        [JsonProperty("atual")]
        public string? Atual { get; set; }

        [JsonProperty("versoes")]
        public List<NotasDeVersao> Versoes { get; set; } = new List<NotasDeVersao>();
    }

    public sealed class NotasDeVersao
    {
        [JsonProperty("versao")]
        public string? Versao { get; set; }

        [JsonProperty("data")]
        public string? Data { get; set; }

        [JsonProperty("notas")]
        public Dictionary<string, string> Notas { get; set; } = new Dictionary<string, string>();
    }

    public sealed class RespostaServidores : RespostaSimples
    {
        [JsonProperty("jogo_aberto")]
        public bool? JogoAberto { get; set; }

        [JsonProperty("compras_abertas")]
        public bool? ComprasAbertas { get; set; }

        [JsonProperty("servidores")]
        public List<EstadoServidor> Servidores { get; set; } = new List<EstadoServidor>();
    }

    public sealed class EstadoServidor
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("nome")]
        public string? Nome { get; set; }

        [JsonProperty("estado")]
        public string? Estado { get; set; }

        [JsonProperty("volta_em")]
        public string? VoltaEm { get; set; }

        [JsonProperty("mensagem")]
        public string? Mensagem { get; set; }

        [JsonProperty("staff")]
        [JsonConverter(typeof(BoolFlexivel))]
        public bool SoEquipe { get; set; }

        [JsonIgnore]
        public bool Online => Estado == "online";
    }

    /// <summary>
    /// Lit un booléen qui aurait pu transiter comme 1/0, "1"/"0" ou "true"/"false" selon la
    /// sérialiseuse côté serveur.
    /// </summary>
    public sealed class BoolFlexivel : JsonConverter
    {
        public override bool CanConvert(System.Type objectType)
            => objectType == typeof(bool) || objectType == typeof(bool?);

        public override object? ReadJson(JsonReader reader, System.Type objectType, object? existingValue,
                                         JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    // Null maps to null only for bool? targets; a plain bool target gets false
                    // instead.
                    if (objectType == typeof(bool?)) return null;
                    return false;
                case JsonToken.Boolean:
                    return (bool)reader.Value!;
                case JsonToken.Integer:
                    // Any nonzero integer counts as true, e.g. 2 or -1; only 0 is false.
                    return System.Convert.ToInt64(reader.Value) != 0;
                case JsonToken.Float:
                    // True when the magnitude exceeds double.Epsilon, so 0.0 and -0.0 read false
                    // and 0.5 reads true.
                    return System.Math.Abs(System.Convert.ToDouble(reader.Value)) > double.Epsilon;
                case JsonToken.String:
                    // The text is trimmed and lower-cased invariantly, so " TRUE " matches "true";
                    // any other text, including "0", "no" or an empty string, yields false rather
                    // than an error.
                    var s = ((string?)reader.Value ?? "").Trim().ToLowerInvariant();
                    return s is "1" or "true" or "yes" or "on";
                default:
                    // Arrays, objects and other tokens cannot be read as a flag and abort
                    // deserialization.
                    throw new JsonSerializationException($"Booléen attendu, reçu {reader.TokenType}");
            }
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
            => writer.WriteValue(value is bool b && b);
    }
}
