namespace FMActionLink.FMSH;

/// <summary>
/// O que o vigia lê do jogo: o id do save carregado e a data do jogo.
/// </summary>
/// <param name="IdDoSave">Identificador do save.</param>
/// <param name="Data">Data corrente do jogo.</param>
internal readonly record struct LeituraDoJogo(long IdDoSave, DateOnly Data);
