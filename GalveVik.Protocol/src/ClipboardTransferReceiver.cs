using System;
using System.IO;
using System.Linq;

namespace GalveVik.Protocol
{
    /// <summary>
    /// Espelho da <see cref="ClipboardTransferController"/> dentro do host. As partes chegam pelo canal da
    /// AGENTE (<c>ClipboardPut</c>) — os <c>.cs</c> ficam trancados no perfil do host por causa do UAC. Sem
    /// isso o host recebia as imagens/arquivos mas jogava tudo fora, e colar no Teams (que cola do host)
    /// não funcionava.
    /// </summary>
    public sealed class ClipboardTransferReceiver : IDisposable
    {
        /// <summary>
        /// Root folder under which each transfer gets its own subfolder named by the manifest id;
        /// Prune keeps only the newest few of these.
        /// </summary>
        private readonly string _root;
        private readonly Action<string>? _log;
        private ClipManifest? _m;
        private string? _folder;
        /// <summary>
        /// Bytes accepted across all items of the current transfer, capped at 256 MiB independently
        /// of the manifest's declared total.
        /// </summary>
        private long _received;
        /// <summary>
        /// Next expected offset per manifest item; chunks must arrive strictly in order for each
        /// item, with no gaps or overlaps.
        /// </summary>
        private long[]? _next;

        public ClipboardTransferReceiver(string root, Action<string>? log = null)
        {
            _root = root;
            _log = log;
        }

        /// <summary>Uma parte que chegou. Devolve o resultado quando o último item termina.</summary>
        public ClipReceived? Accept(ReadOnlyMemory<byte> payload)
        {
            // Unparseable parts are ignored without touching the transfer in progress.
            if (!ClipboardTransfer.TryParse(payload, out var p)) return null;
            try
            {
                switch (p.Kind)
                {
                    case ClipboardTransfer.PartKind.Begin:
                        // A new Begin always discards any unfinished transfer and deletes its
                        // folder, so only one transfer is ever live.
                        Abandon();
                        var m = p.Manifest!;
                        // Trava de sanidade — uma mensagem desorientada (SignalR ainda me criptografa enquanto o
                        // túnel morre e remonta) NÃO pode nos fazer criar milhares de pastas vazias nem gastar
                        // gigabytes com o `resize` de arquivos de tamanho absurdo.
                        if (m.Items.Count > ClipboardTransfer.MaxItems || m.TopLevel.Count > ClipboardTransfer.MaxItems ||
                            m.Items.Any(i => i.Size < 0 || i.Size > ClipboardTransfer.MaxTotalBytes) || m.TotalBytes > ClipboardTransfer.MaxTotalBytes)
                        {
                            _log?.Invoke($"clipboard: transfer refused (too big/invalid: {m.Items.Count} items)");
                            return null;
                        }
                        Directory.CreateDirectory(_root);
                        // Pruning runs before the new folder is created, so the two kept folders
                        // are older ones and the new one is extra.
                        Prune();
                        _folder = Path.Combine(_root, m.Id.ToString("N"));
                        Directory.CreateDirectory(_folder);
                        foreach (var entry in m.Items)
                        {
                            // Every manifest path is checked before any file is written; one
                            // unsafe path abandons the whole transfer, including items already
                            // created.
                            var safe = ClipboardTransfer.SafeRelative(entry.Path);
                            if (safe is null)
                            {
                                _log?.Invoke($"clipboard: unsafe path rejected '{entry.Path}'");
                                Abandon();
                                return null;
                            }
                            var target = Path.Combine(_folder, safe);
                            if (entry.Dir) Directory.CreateDirectory(target);
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                                // Files are created empty up front so that each Chunk can open
                                // them with FileMode.Open; a chunk for a missing file would throw
                                // and abandon the transfer.
                                using var create = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read);
                            }
                        }
                        _m = m;
                        _received = 0;
                        _next = new long[m.Items.Count];
                        return null;

                    case ClipboardTransfer.PartKind.Chunk:
                        // Chunks with no open transfer or with another transfer's id are dropped
                        // silently rather than aborting the current one.
                        if (_m is null || _folder is null || _next is null || p.Id != _m.Id) return null;
                        if (p.Item < 0 || p.Item >= _m.Items.Count || _m.Items[p.Item].Dir) return null;
                        var e = _m.Items[p.Item];
                        // Rejects out-of-order offsets and writes past the declared size. Example:
                        // Size 100, Offset 90 allows at most 10 bytes.
                        if (p.Offset != _next[p.Item] || p.Data.Length > e.Size - p.Offset)
                        {
                            _log?.Invoke($"clipboard: chunk out of range — dropped");
                            return null;
                        }
                        _next[p.Item] += p.Data.Length;
                        _received += p.Data.Length;
                        // Exceeding the running total abandons the transfer even though each chunk
                        // fit its own item.
                        if (_received > ClipboardTransfer.MaxTotalBytes) { Abandon(); return null; }
                        // Already validated at Begin, so the null-forgiving operator cannot fail
                        // here.
                        var rel = ClipboardTransfer.SafeRelative(e.Path)!;
                        using (var fs = new FileStream(Path.Combine(_folder, rel), FileMode.Open, FileAccess.Write, FileShare.Read))
                        {
                            fs.Position = p.Offset;
                            fs.Write(p.Data.Span);
                        }
                        return null;

                    case ClipboardTransfer.PartKind.End:
                        if (_m is null || _folder is null || p.Id != _m.Id) return null;
                        // End does not check that every item received all its bytes; items short
                        // of their size are returned as they stand.
                        var res = new ClipReceived
                        {
                            Kind = _m.Kind,
                            Folder = _folder,
                            TopLevelPaths = _m.TopLevel
                                .Select(t => ClipboardTransfer.SafeRelative(t))
                                .Where(t => t is not null && !t.Contains(Path.DirectorySeparatorChar))
                                .Select(t => Path.Combine(_folder!, t!))
                                .ToList(),
                        };
                        // The folder is left on disk for the paste to read; only Prune or a later
                        // Abandon removes it.
                        _m = null; _folder = null; _next = null;
                        return res;

                    case ClipboardTransfer.PartKind.Cancel:
                        // A Cancel for a different id is ignored.
                        if (_m is not null && p.Id == _m.Id) Abandon();
                        return null;
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke($"clipboard: receive error {ex.GetType().Name}: {ex.Message}");
                // Any I/O failure discards the whole transfer and its folder.
                Abandon();
            }
            return null;
        }

        /// <summary>Um envio em andamento — o controlador deixa passar enquanto não terminar nem travar.</summary>
        public bool InProgress => _m is not null;

        private void Abandon()
        {
            var f = _folder;
            _m = null; _folder = null; _next = null;
            if (f is not null) try { Directory.Delete(f, true); } catch { }
        }

        private void Prune()
        {
            // As pastas antigas moram no %TEMP% e o shell segura o clipboard ATRÁS dos arquivos — se apagarmos
            // quem o Windows acabou de copiar, "colar" leva ao nada. Guarda as mais recentes.
            try
            {
                // Keeps the two newest folders by creation time; deletion failures, such as files
                // still in use, are ignored.
                foreach (var dir in new DirectoryInfo(_root).GetDirectories().OrderByDescending(d => d.CreationTimeUtc).Skip(2))
                    try { dir.Delete(true); } catch { }
            }
            catch { }
        }

        public void Dispose() => Abandon();
    }
}
