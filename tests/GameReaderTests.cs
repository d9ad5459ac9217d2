using System.Runtime.InteropServices;
using FMActionLink.FMSH;
using GameStandIns;
using SI.Core;
using SI.Save;
using UnityEngine;

namespace PluginTests;

/// <summary>As regras da leitura do jogo: a tabela de pessoas, a data do save, o pedido HTTP e o leitor sobre o jogo de mentira.</summary>
public class GameReaderTests
{
    const long Raiz = 0x1000, Parte = 0x2000, Lista = 0x3000, Inicio = 0x10000, Pessoas = 0x100000000;

    /// <summary>Memória de mentira: palavras de 8 bytes e uids de 4 por endereço; o resto não se lê.</summary>
    sealed class Memoria
    {
        public readonly Dictionary<long, long> Palavras = new();
        public readonly Dictionary<long, uint> Uids = new();
        public readonly HashSet<long> Ilegiveis = new();

        public byte[] Ler(long endereco, int tamanho)
        {
            if (Ilegiveis.Contains(endereco)) return null;
            if (tamanho == 4) return Uids.TryGetValue(endereco, out var uid) ? BitConverter.GetBytes(uid) : null;
            var bytes = new byte[tamanho];
            for (int i = 0; i < tamanho; i += 8)
            {
                if (!Palavras.TryGetValue(endereco + i, out var palavra)) return null;
                BitConverter.GetBytes(palavra).CopyTo(bytes, i);
            }
            return bytes;
        }
    }

    /// <summary>A tabela com um ponteiro por uid; uid 0 é uma posição vazia.</summary>
    static Memoria Tabela(params uint[] uids)
    {
        var m = new Memoria();
        m.Palavras[Raiz] = Parte;
        m.Palavras[Parte + TabelaDePessoas.OffsetDoVetor] = Lista;
        m.Palavras[Lista] = Inicio;
        m.Palavras[Lista + 8] = Inicio + uids.Length * 8L;
        for (int i = 0; i < uids.Length; i++)
        {
            var pessoa = uids[i] == 0 ? 0 : Pessoas + i * 0x10L;
            m.Palavras[Inicio + i * 8L] = pessoa;
            if (pessoa != 0) m.Uids[pessoa + TabelaDePessoas.OffsetDoUid] = uids[i];
        }
        return m;
    }

    [Theory]
    [InlineData(3, 3)]      // o palpite certo vale, mesmo com o uid repetido antes dele
    [InlineData(0, 1)]      // palpite com outro uid: procura do início
    [InlineData(99, 1)]     // palpite fora do vetor
    [InlineData(-1, 1)]
    [InlineData(null, 1)]
    public void Palpite_so_vale_quando_o_uid_dele_confere(int? palpite, int esperado)
    {
        var m = Tabela(5, 7, 9, 7);
        Assert.Equal(esperado, TabelaDePessoas.Indice(Raiz, 7, palpite, m.Ler));
    }

    [Fact]
    public void Procura_passa_de_bloco_e_para_num_bloco_ilegivel()
    {
        var uids = Enumerable.Range(1, 70000).Select(i => (uint)i).ToArray();
        var m = Tabela(uids);
        Assert.Equal(69999, TabelaDePessoas.Indice(Raiz, 70000, null, m.Ler));

        // O segundo bloco começa no ponteiro 65536; ilegível, acaba a procura inteira.
        m.Ilegiveis.Add(Inicio + 65536 * 8L);
        Assert.Null(TabelaDePessoas.Indice(Raiz, 70000, null, m.Ler));
        Assert.Equal(9, TabelaDePessoas.Indice(Raiz, 10, null, m.Ler));
    }

    [Fact]
    public void Posicao_vazia_e_uid_ilegivel_pulam_so_aquele_ponteiro()
    {
        var m = Tabela(0, 3, 4);
        m.Uids.Remove(Pessoas + 0x10 + TabelaDePessoas.OffsetDoUid);
        Assert.Equal(2, TabelaDePessoas.Indice(Raiz, 4, null, m.Ler));
        Assert.Null(TabelaDePessoas.Indice(Raiz, 3, 1, m.Ler));
    }

    [Theory]
    [InlineData("raiz ilegível")]
    [InlineData("parte zero")]
    [InlineData("lista ilegível")]
    [InlineData("fim antes do início")]
    [InlineData("vetor grande demais")]
    public void Vetor_que_nao_da_para_ler_da_null(string caso)
    {
        var m = Tabela(8);
        switch (caso)
        {
            case "raiz ilegível": m.Ilegiveis.Add(Raiz); break;
            case "parte zero": m.Palavras[Raiz] = 0; break;
            case "lista ilegível": m.Ilegiveis.Add(Lista + 8); break;
            case "fim antes do início": m.Palavras[Lista + 8] = Inicio; break;
            case "vetor grande demais": m.Palavras[Lista + 8] = Inicio + 5000001L * 8; break;
        }
        Assert.Null(TabelaDePessoas.Indice(Raiz, 8, 0, m.Ler));
    }

    [Theory]
    [InlineData(2024, 60, "2024-02-29")]
    [InlineData(2024, 366, "2024-12-31")]
    [InlineData(2023, 366, null)]           // o dia 366 de um ano comum não existe
    [InlineData(2000, 1, "2000-01-01")]
    [InlineData(1999, 365, null)]
    [InlineData(2200, 1, "2200-01-01")]
    [InlineData(2201, 1, null)]
    [InlineData(2024, 0, null)]
    [InlineData(2024, 0x201, "2024-01-01")] // só os 9 bits de baixo são o dia
    [InlineData(0, 0, null)]
    public void Data_do_save_so_dentro_dos_limites(int ano, int dia, string esperada)
    {
        var data = DataDoJogo.Decodificar((uint)(ano << 16 | dia));
        Assert.Equal(esperada, data?.ToString("yyyy-MM-dd"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("GET /estado")]
    [InlineData("GET  /estado HTTP/1.1")]
    [InlineData("GET /estado FTP/1.0")]
    public void Linha_de_pedido_malformada_da_null(string cabecalho) =>
        Assert.Null(PedidoHttp.Interpretar(cabecalho));

    [Fact]
    public void Pedido_traz_metodo_caminho_parametros_e_navegador()
    {
        var pedido = PedidoHttp.Interpretar("POST /abrir%20jogador?uid=5&a=1&b&&a=2&n%20o=x%2Fy HTTP/1.1\r\nHost: x\r\nsec-fetch-site: none\r\n\r\n");
        Assert.Equal(("POST", "/abrir%20jogador"), (pedido.Metodo, pedido.Caminho));
        Assert.Equal(new Dictionary<string, string> { ["uid"] = "5", ["a"] = "2", ["b"] = "", ["n o"] = "x/y" }, pedido.Parametros);
        Assert.True(pedido.VeioDeNavegador);
        Assert.False(PedidoHttp.Interpretar("GET /estado HTTP/1.1\r\nHost: x\r\n\r\n").VeioDeNavegador);
    }
}

/// <summary>O leitor sobre o save e as pessoas do jogo de mentira, lidas pelo ReadProcessMemory nativo.</summary>
[Collection("Plugin")]
public class GameReaderLeitorTests : IDisposable
{
    readonly string versao = Application.version;

    public void Dispose()
    {
        Application.version = versao;
        GameWorld.UnloadSave();
    }

    [Fact]
    public void Ler_da_o_save_e_a_data_ou_null()
    {
        GameWorld.UnloadSave();
        Assert.Null(LeitorDoJogo.Ler());

        GameWorld.LoadSave(42, new DateOnly(2027, 3, 15));
        Assert.Equal(new LeituraDoJogo(42, new DateOnly(2027, 3, 15)), LeitorDoJogo.Ler());

        GameWorld.SetDate(new DateOnly(1999, 12, 31));  // fora dos anos aceitos
        Assert.Null(LeitorDoJogo.Ler());
    }

    [Fact]
    public void Indice_so_na_build_conhecida_e_null_na_memoria_ilegivel()
    {
        GameWorld.SetPeople(new uint[] { 11, 22, 33 });
        GameWorld.LoadSave(7, new DateOnly(2027, 7, 1));
        Application.version = GameWorld.Build;
        Assert.True(LeitorDoJogo.BuildConhecida);
        Assert.Equal(2, LeitorDoJogo.IndiceDaPessoa(33, null));
        Assert.Null(LeitorDoJogo.IndiceDaPessoa(44, 0));

        Application.version = "26.0.0";
        Assert.False(LeitorDoJogo.BuildConhecida);
        Assert.Null(LeitorDoJogo.IndiceDaPessoa(33, null));

        // A raiz apontando para a primeira página, que não se lê: o ReadProcessMemory responde false, sem derrubar.
        Application.version = GameWorld.Build;
        Marshal.WriteInt64(ManualSingleton<LoadedSave>.Instance.Pointer + 0x48, 0x10);
        Assert.Null(LeitorDoJogo.IndiceDaPessoa(33, null));
    }
}
