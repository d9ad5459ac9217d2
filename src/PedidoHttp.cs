/*
 * Turns a raw request header block into its method, path, decoded query parameters and a browser
 * flag. It returns null for an empty or malformed request line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FMActionLink.FMSH;

/// Um pedido HTTP lido da primeira linha: método, caminho e parâmetros de busca.
internal sealed class PedidoHttp
{
    public string Metodo { get; private set; } = "";
    public string Caminho { get; private set; } = "";
    /// <summary>
    /// Only this class can set these properties, and Interpretar always assigns a dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parametros { get; private set; } = null!;

    /// Vem de navegador: tem `Origin` ou `Sec-Fetch-Site` no cabeçalho. O jogo e o app falam sem eles.
    public bool VeioDeNavegador { get; private set; }

    public static PedidoHttp? Interpretar(string? cabecalho)
    {
        if (string.IsNullOrEmpty(cabecalho)) return null;
        string[] linhas = cabecalho.Split("\r\n");
        // Needs exactly three space-separated parts with the last starting "HTTP/", as in "GET /x
        // HTTP/1.1". A doubled space leaves an empty part, so the request is rejected.
        string[] partes = linhas[0].Split(' ');
        if (partes.Length != 3 || !partes[2].StartsWith("HTTP/", StringComparison.Ordinal))
            return null;

        string alvo = partes[1];
        int interrogacao = alvo.IndexOf('?');
        string caminho = interrogacao < 0 ? alvo : alvo[..interrogacao];
        Dictionary<string, string> parametros = new(StringComparer.Ordinal);
        if (interrogacao >= 0)
        {
            // The path itself is not unescaped. Empty pairs are dropped, and a key without "="
            // gets "". A repeated key keeps its last value, so "a=1&b&a=2" gives a="2", b="".
            foreach (string par in alvo[(interrogacao + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int igual = par.IndexOf('=');
                string chave = Uri.UnescapeDataString(igual < 0 ? par : par[..igual]);
                string valor = igual < 0 ? "" : Uri.UnescapeDataString(par[(igual + 1)..]);
                parametros[chave] = valor;
            }
        }

        // The request line is skipped. Header names are matched case-insensitively by prefix.
        bool veioDeNavegador = linhas.Skip(1).Any(l =>
            l.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase) ||
            l.StartsWith("Sec-Fetch-Site:", StringComparison.OrdinalIgnoreCase));

        return new PedidoHttp { Metodo = partes[0], Caminho = caminho, Parametros = parametros, VeioDeNavegador = veioDeNavegador };
    }
}
