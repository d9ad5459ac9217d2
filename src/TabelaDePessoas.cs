/*
 * Finds a person's slot in the game's array of person pointers by walking raw memory through the
 * lerBytes callback. Vetor follows the root object to the array and works out its bounds. Indice
 * first checks a guess passed by the caller, then scans the array in blocks, comparing the uid
 * read behind each non-zero pointer. Any failed read on the path to the array, or of a whole
 * block, gives null.
 */
namespace FMActionLink.FMSH;

/// <summary>
/// O índice de uma pessoa dentro do vetor de ponteiros de pessoas do jogo, dado o uid dela, lido da memória do jogo aberto.
/// 
/// O índice é a posição do ponteiro no vetor; a pessoa de cada posição é reconhecida pelo uid guardado no objeto dela.
/// </summary>
internal static class TabelaDePessoas
{
    /// <summary>Onde o endereço da lista de ponteiros cai a contar do objeto da raiz.</summary>
    public const int OffsetDoVetor = 0x80;

    /// <summary>Onde o uid da pessoa cai a contar do endereço dela.</summary>
    public const int OffsetDoUid = 0x0C;

    /// <summary>
    /// An array that would hold more pointers than this is treated as unreadable.
    /// </summary>
    private const long MaximoDePessoas = 5000000;
    /// <summary>
    /// Number of pointers read per lerBytes call; 0x10000 pointers of 8 bytes each is 524288 bytes
    /// per block.
    /// </summary>
    private const int PonteirosPorBloco = 0x10000;

    /// <returns>A posição, ou <c>null</c> se o vetor não dá para ler ou o uid não está nele.</returns>
    /// <param name="enderecoDaRaiz">Endereço de onde se lê o objeto da raiz.</param>
    /// <param name="lerBytes">Leitura da memória do jogo: (endereço absoluto, tamanho) para os bytes, ou null.</param>
    public static int? Indice(long enderecoDaRaiz, uint uid, int? palpite, Func<long, int, byte[]?> lerBytes)
    {
        if (Vetor(enderecoDaRaiz, lerBytes) is not { } vetor)
        {
            return null;
        }

        // O palpite, quando vem, só vale se o uid naquela posição for o procurado.
        if (palpite is { } chute && (uint)chute < vetor.Ponteiros &&
            UidNaPosicao(vetor.Inicio, chute, lerBytes) == uid)
        {
            return chute;
        }

        for (int inicio = 0; inicio < vetor.Ponteiros; inicio += PonteirosPorBloco)
        {
            int ponteirosNoBloco = Math.Min(PonteirosPorBloco, vetor.Ponteiros - inicio);
            // The last block is shorter; with 70000 pointers, the second block starts at 65536 and
            // reads 4464 pointers.
            var bloco  = lerBytes(vetor.Inicio + inicio * 8L, ponteirosNoBloco * 8);
            if (bloco is null)
            {
                return null;
            }

            for (int i = 0; i < ponteirosNoBloco; i++)
            {
                var pessoa = BitConverter.ToInt64(bloco, i * 8);
                if (pessoa == 0)
                {
                    continue;   // posição sem pessoa
                }

                // An unreadable uid skips only that pointer, whereas an unreadable block ends the
                // whole search.
                var uidDaLeitura = lerBytes(pessoa + OffsetDoUid, 4);
                if (uidDaLeitura is not null && BitConverter.ToUInt32(uidDaLeitura, 0) == uid)
                {
                    return inicio + i;
                }
            }
        }
        return null;
    }

    /// <returns>O início do vetor e a quantidade de ponteiros, ou <c>null</c> do que não está legível agora.</returns>
    private static (long Inicio, int Ponteiros)? Vetor(long enderecoDaRaiz, Func<long, int, byte[]?> lerBytes)
    {
        var parte = LerLong(enderecoDaRaiz, lerBytes);
        if (parte is null or <= 0)
        {
            return null;
        }
        var lista = LerLong(parte.Value + OffsetDoVetor, lerBytes);
        if (lista is null or <= 0)
        {
            return null;
        }
        // The two words at the list address are taken as the start and end of the pointer storage;
        // for example, 0x1000 and 0x1040 give (0x1040 - 0x1000) / 8 = 8 pointers.
        var inicio = LerLong(lista.Value, lerBytes);
        var fim    = LerLong(lista.Value + 8, lerBytes);
        if (inicio is null or <= 0 || fim is null || fim.Value <= inicio.Value)
        {
            return null;
        }

        var ponteiros = (fim.Value - inicio.Value) / 8;
        return ponteiros > MaximoDePessoas ? null : (inicio.Value, (int)ponteiros);
    }

    private static uint? UidNaPosicao(long inicio, int posicao, Func<long, int, byte[]?> lerBytes)
    {
        var pessoa = LerLong(inicio + posicao * 8L, lerBytes);
        // A zero or negative pointer is treated as an empty slot.
        if (pessoa is null or <= 0)
        {
            return null;
        }
        var uidDaLeitura = lerBytes(pessoa.Value + OffsetDoUid, 4);
        return uidDaLeitura is null ? null : BitConverter.ToUInt32(uidDaLeitura, 0);
    }

    private static long? LerLong(long endereco, Func<long, int, byte[]?> lerBytes)
    {
        var bytes = lerBytes(endereco, 8);
        return bytes is null ? null : BitConverter.ToInt64(bytes, 0);
    }
}
