using Newtonsoft.Json;

namespace Quanera.Launcher.Rede.Contratos
{
    /// <summary>O que toda resposta da API traz: ok, e em caso de recusa o código e a mensagem.</summary>
    public class RespostaSimples
    {
        [JsonProperty("ok")] [JsonConverter(typeof(BoolFlexivel))] public bool Ok { get; set; }
        [JsonProperty("code")] public string Codigo { get; set; }
        [JsonProperty("message")] public string Mensagem { get; set; }
    }
}
