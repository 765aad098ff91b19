namespace RallaTra.Shared.Models;

/// <summary>
/// Dados da tela de vínculo, já em linguagem de transporte: tenant, nome, chave e,
/// opcionalmente, a máquina local.
/// </summary>
public sealed record RegistroRequest(string Tenant, string Nome,
                                     string Chave, string? Maquina = null);
