/*
 * The small value sets the save watcher passes between its parts: how the app stands toward the
 * game's save, what a connect request came back with, why a reminder is shown and what its button
 * does, the status line shown while that action runs, and the kind of a schedule item.
 */
namespace FMActionLink.FMSH;

/// <summary>A situação do app perante o save do jogo, como o vigia a leu.</summary>
internal enum SituacaoDoApp
{
    /// <summary>Ninguém ouve na porta, ou não há porta publicada.</summary>
    Fechado,
    /// <summary>Um app de versão antiga, que não fala o /api/status.</summary>
    Antigo,
    /// <summary>O app não deu resposta confirmada a tempo.</summary>
    Ocupado,
    /// <summary>O app está aberto, mas não conectado ao jogo.</summary>
    Desconectado,
    /// <summary>O app está conectado ao mesmo save do jogo.</summary>
    MesmoSave,
    /// <summary>O app está conectado a outro save.</summary>
    OutroSave,
}

/// <summary>O que voltou do pedido de conexão ao app.</summary>
internal enum ResultadoDeConectar
{
    /// <summary>Não há app ouvindo.</summary>
    SemApp,
    /// <summary>App antigo, sem a rota de conectar.</summary>
    AppAntigo,
    /// <summary>O app conectou ao jogo.</summary>
    Conectado,
    /// <summary>O app já estava conectado.</summary>
    JaConectado,
    /// <summary>O app está ocupado, ou o relógio estourou.</summary>
    Ocupado,
    /// <summary>O app respondeu que não deu.</summary>
    Falhou,
}

/// <summary>Por que o aviso aparece; cada motivo tem o seu texto.</summary>
internal enum MotivoDoAviso
{
    /// <summary>O app não está conectado a este save.</summary>
    NaoConectado,
    /// <summary>Falta o auto snapshot.</summary>
    FaltaAutoSnapshot,
    /// <summary>Falta a leitura do Season Tracker.</summary>
    FaltaCheckup,
    /// <summary>Faltam o auto snapshot e a leitura.</summary>
    FaltamOsDois,
}

/// <summary>O que o botão do aviso faz.</summary>
internal enum AcaoDoAviso
{
    /// <summary>Pede ao app que conecte ao jogo.</summary>
    Conectar,
    /// <summary>Abre o app.</summary>
    AbrirFmsh,
}

/// <summary>A linha de estado do aviso enquanto a ação corre ou depois dela.</summary>
internal enum EstadoDaAcao
{
    /// <summary>O pedido de conexão está em curso.</summary>
    Conectando,
    /// <summary>O app está ocupado.</summary>
    Ocupado,
    /// <summary>A conexão não veio.</summary>
    Falhou,
    /// <summary>O app está sendo aberto.</summary>
    AbrindoFmsh,
}

/// <summary>O tipo de um item da agenda do vigia.</summary>
internal enum TipoDeItem
{
    /// <summary>Um auto snapshot.</summary>
    AutoSnapshot,
    /// <summary>Uma leitura do Season Tracker.</summary>
    SeasonTracker,
}
