using System.Text.Json.Serialization;

namespace RallaTra.Shared.Models;

/// <summary>
/// Tipos de mensagem do protocolo hub ↔ cliente. No fio vão pelo nome (ex.: <c>"JOB"</c>).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MessageType>))]
public enum MessageType
{
    REGISTRATION,
    REG_OK,
    REG_ERROR,
    JOB,
    ACK,
    NACK,
    HEARTBEAT,
    HB_ACK,
    ERROR,
    DEVICE_HELLO,
    DEVICE_OK,
    CLIENT_UPDATE,
    CATRACAS,
    CREDENCIAIS,
    ACESSO_CONSULTA,
    ACESSO_DECISAO,
    ACESSO_EVENTO,
    ACESSO_EVENTO_OK,
    CATRACAS_ESTADO,
    CATRACA_LIBERAR,
    CATRACA_LIBERADA
}

/// <summary>Base de toda mensagem: o discriminador <c>type</c>.</summary>
public abstract class BaseMessage
{
    [JsonPropertyName("type")]
    public MessageType Type { get; set; }
}
