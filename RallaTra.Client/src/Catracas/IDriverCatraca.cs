/*
 * Contract for turnstile drivers: configuration, current state, releasing in a direction with an
 * ok or error result, and async disposal.
 */
using RallaTra.Shared.Models;

namespace RallaTra.Client.Catracas;

public interface IDriverCatraca : IAsyncDisposable
{
    CatracaConfig Config { get; }
    CatracaEstado Estado { get; }
    Task<(bool ok, string? erro)> LiberarAsync(string sentido, CancellationToken ct);
}
