using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace RalmeLia.Mobile.Services
{
    public sealed class ProtocolV2
    {
        private readonly NetworkStream _ns;

        public ProtocolV2(NetworkStream ns) => _ns = ns;

        public async Task SendAsync(string type, object? data = null, CancellationToken ct = default)
        {
            var env = new { type, data };
            var json = JsonSerializer.Serialize(env);
            var jsonBytes = Encoding.UTF8.GetBytes(json);

            var header = new byte[4];
            // Big-endian, so a 300-byte payload is sent as 00 00 01 2C.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, jsonBytes.Length);

            // Header and body are written separately; concurrent callers could interleave them, so
            // sends must not overlap on one stream.
            await _ns.WriteAsync(header, 0, 4, ct);
            await _ns.WriteAsync(jsonBytes, 0, jsonBytes.Length, ct);
            await _ns.FlushAsync(ct);
        }

        private static JsonElement CloneElement(JsonElement e)
        {
            // dá pra evitar alocação avançando direto no buffer, mas aqui é simples e seguro
            using var ms = new MemoryStream();
            using (var writer = new Utf8JsonWriter(ms))
            {
                e.WriteTo(writer);
                writer.Flush();
            }
            // The clone owns its own data, so Data stays valid after the JsonDocument below is
            // disposed; returning d directly would read pooled memory that is already released.
            return JsonSerializer.Deserialize<JsonElement>(ms.ToArray());
        }

        public async IAsyncEnumerable<ProtoEnvelope> ReadLoop(
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            var lenBuf = new byte[4];

            // Cancellation is also passed into every read, so a blocked read ends with an
            // exception rather than at this check.
            while (!ct.IsCancellationRequested)
            {
                await ReadExactAsync(_ns, lenBuf, ct);
                int jsonLen = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(lenBuf);
                // A zero or negative length is rejected, and the cap bounds the allocation: a
                // header of 0x7FFFFFFF would otherwise request about 2 GB.
                if (jsonLen <= 0 || jsonLen > 50_000_000) // guarda-chuva: 50MB json
                    throw new InvalidDataException("Header inválido.");

                var jsonBytes = new byte[jsonLen];
                await ReadExactAsync(_ns, jsonBytes, ct);
                var raw = Encoding.UTF8.GetString(jsonBytes);

                string type;
                JsonElement dataEl = default;
                byte[]? bin = null;

                using (var doc = JsonDocument.Parse(jsonBytes))
                {
                    var root = doc.RootElement;

                    // A missing or non-string type becomes an empty string, which never matches
                    // PRINTSCREEN_BIN.
                    type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                        ? t.GetString() ?? ""
                        : "";

                    if (root.TryGetProperty("data", out var d))
                        dataEl = CloneElement(d); // ✅ seguro

                    // The binary length prefix follows the JSON immediately, so it must be
                    // consumed here even when the caller ignores this type; skipping it would
                    // desync every later frame.
                    if (string.Equals(type, "PRINTSCREEN_BIN", StringComparison.OrdinalIgnoreCase))
                    {
                        await ReadExactAsync(_ns, lenBuf, ct);
                        int binLen = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(lenBuf);
                        // Unlike the JSON header, zero is accepted here and yields an empty image
                        // array.
                        if (binLen < 0 || binLen > 200_000_000)
                            throw new InvalidDataException("Tamanho bin inválido.");

                        bin = new byte[binLen];
                        await ReadExactAsync(_ns, bin, ct);
                    }

                    yield return new ProtoEnvelope(type, dataEl, raw, bin);
                }
            }
        }

        public async Task<ProtoEnvelope> ReadUntilAsync(string expectedType, CancellationToken ct = default)
        {
            var lenBuf = new byte[4];

            while (!ct.IsCancellationRequested)
            {
                await ReadExactAsync(_ns, lenBuf, ct);
                int jsonLen = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(lenBuf);
                if (jsonLen <= 0 || jsonLen > 50_000_000) // guarda-chuva: 50MB json
                    throw new InvalidDataException("Header inválido.");

                var jsonBytes = new byte[jsonLen];
                await ReadExactAsync(_ns, jsonBytes, ct);
                var raw = Encoding.UTF8.GetString(jsonBytes);

                string type;
                JsonElement dataEl = default;
                byte[]? bin = null;

                using (var doc = JsonDocument.Parse(jsonBytes))
                {
                    var root = doc.RootElement;

                    type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                        ? t.GetString() ?? ""
                        : "";

                    if (root.TryGetProperty("data", out var d))
                        dataEl = CloneElement(d); // ✅ seguro

                    if (string.Equals(type, "PRINTSCREEN_BIN", StringComparison.OrdinalIgnoreCase))
                    {
                        await ReadExactAsync(_ns, lenBuf, ct);
                        int binLen = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(lenBuf);
                        if (binLen < 0 || binLen > 200_000_000)
                            throw new InvalidDataException("Tamanho bin inválido.");

                        bin = new byte[binLen];
                        await ReadExactAsync(_ns, bin, ct);
                    }

                    // A non-matching frame is fully consumed, including any binary tail, before
                    // being dropped, so the stream stays aligned on the next header.
                    if (!string.Equals(type, expectedType, StringComparison.OrdinalIgnoreCase))
                        continue;

                    return new ProtoEnvelope(type, dataEl, raw, bin);
                }
            }

            // Reached only when the token is cancelled between frames.
            throw new OperationCanceledException("Conexão encerrada antes do frame esperado.");
        }

        private static async Task ReadExactAsync(NetworkStream ns, byte[] dest, CancellationToken ct)
        {
            int off = 0;
            int need = dest.Length;
            while (need > 0)
            {
                // ReadAsync may return fewer bytes than asked; the loop keeps going until dest is
                // full. A zero-length dest returns at once without reading.
                int r = await ns.ReadAsync(dest.AsMemory(off, need), ct);
                // Zero means the peer closed the connection mid-frame, so the partial frame is
                // abandoned with an IOException.
                if (r <= 0) throw new IOException("Conexão encerrada.");
                off += r;
                need -= r;
            }
        }

        public sealed record ProtoEnvelope(string Type, JsonElement Data, string Raw, byte[]? Bin);
    }
}
