/*
 * Four possible outcomes when deciding how to handle a job.
 */
namespace RallaTra.Client.Services;

public enum DecisaoJob { Imprimir, AckSemImprimir, Ignorar, Interrompido }
