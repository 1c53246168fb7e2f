using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace IxveLix.Speech;

/// <summary>
/// Converts a Hugging Face Whisper model folder into the GGML .bin whisper.cpp loads.
///
/// Layout written:
///
///   int32   magic           0x67676d6c ("ggml", file is little-endian)
///   int32   vocab size
///   int32   audio_ctx       max_source_positions
///   int32   audio_state     d_model
///   int32   audio_head      encoder_attention_heads
///   int32   audio_layer     encoder_layers
///   int32   text_ctx        max_target_positions
///   int32   text_state      d_model
///   int32   text_head       decoder_attention_heads
///   int32   text_layer      decoder_layers
///   int32   n_mels          = num_mel_bins
///   int32   ftype           = 1 (f16)
///   int32   n_mels, int32 n_fft
///   float32[n_mels*n_fft]   Slaney mel filterbank, 16 kHz / 400-point FFT
///   int32   token count, then per token <int32 length> <utf-8 bytes>
///   tensors (see below)
///
/// Tensor layout:
///
///   int32   n_dims
///   int32   name length
///   int32   dtype           0 = f32, 1 = f16
///   int32   dims[n_dims]    listed reversed
///   bytes   name
///   bytes   data
///
/// Size-1 axes are dropped from dims.
///
/// Weights are streamed from the safetensors files in blocks, so a large
/// checkpoint does not need to be held in memory.
///
/// Keys under model.encoder.layers / model.decoder.layers are renamed to
/// whisper.cpp's blocks.N. encoder_attn becomes cross_attn in the decoder.
/// proj_out is dropped; the decoder shares embed_tokens.
/// </summary>
internal static class Ggml
{
    // Bytes: "ggml", least significant byte first.
    private const int Magic = 0x67676d6c;

    // whisper.cpp converts the HF names table-wise rather than generically
    // (only the suffix decides, since there is one layer path per tower).
    private static readonly Dictionary<string, string> Names =
        new()
        {
            ["self_attn.k_proj"] = "attn.key",
            ["self_attn.q_proj"] = "attn.query",
            ["self_attn.v_proj"] = "attn.value",
            ["self_attn.out_proj"] = "attn.out",
            ["self_attn_layer_norm"] = "attn_ln",
            ["encoder_attn.q_proj"] = "cross_attn.query",
            ["encoder_attn.v_proj"] = "cross_attn.value",
            ["encoder_attn.out_proj"] = "cross_attn.out",
            ["encoder_attn_layer_norm"] = "cross_attn_ln",
            ["fc1"] = "mlp.0",
            ["fc2"] = "mlp.2",
            ["final_layer_norm"] = "mlp_ln",
            ["encoder.layer_norm.bias"] = "encoder.ln_post.bias",
            ["encoder.layer_norm.weight"] = "encoder.ln_post.weight",
            ["encoder.embed_positions.weight"] = "encoder.positional_embedding",
            ["decoder.layer_norm.bias"] = "decoder.ln.bias",
            ["decoder.layer_norm.weight"] = "decoder.ln.weight",
            ["decoder.embed_positions.weight"] = "decoder.positional_embedding",
            ["decoder.embed_tokens.weight"] = "decoder.token_embedding.weight",
        };

    public static string? MapName(string name)
    {
        // Dropped because the decoder reuses embed_tokens as its output projection.
        if (name == "proj_out.weight")
        {
            return null;
        }

        // strip the leading "model." prefix
        var parts = name.Split('.').Skip(1).ToList();
        // Count above 2 keeps parts[1] from throwing on short names such as proj_out's siblings.
        if (parts.Count > 2 && parts[1] == "layers")
        {
            parts[1] = "blocks";
            // Drops "model.", the tower, "layers" and the index (first three after the prefix) and
            // the final weight/bias, leaving the sublayer path; e.g.
            // model.decoder.layers.3.fc1.weight gives rest "fc1".
            var rest = string.Join('.', parts.Skip(3).Take(parts.Count - 4));
            // encoder_attn.k_proj is mapped here rather than in Names; any sublayer missing from
            // Names throws KeyNotFoundException.
            var mapped = rest switch
            {
                "encoder_attn.k_proj" =>
                    (parts[0] == "encoder" ? "attn.key" : "cross_attn.key"),
                _ => Names[rest],
            };
            // Rebuilds tower.blocks.N.mapped.leaf, e.g. decoder.blocks.3.mlp.0.weight.
            return string.Join('.', parts.Take(3).Append(mapped).Append(parts[^1]));
        }

        var joined = string.Join('.', parts);
        // Names not in the table pass through unchanged, e.g. encoder.conv1.weight.
        return Names.TryGetValue(joined, out var value) ? value : joined;
    }

    public static void Convert(string folder, string output,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var config = JsonNode.Parse(
            File.ReadAllText(Path.Combine(folder, "config.json")))!;
        int Get(string key) => config[key]!.GetValue<int>();

        int mels = Get("num_mel_bins");
        var vocab = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(
            File.ReadAllText(Path.Combine(folder, "vocab.json")))!;

        // Ordinal sorting keeps sharded files such as model-00001-of-00002 in shard order
        // regardless of culture.
        var files = Directory.GetFiles(folder, "*.safetensors").OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (files.Count == 0)
        {
            // Thrown before the .part file is created, so nothing is written.
            throw new FileNotFoundException("model.safetensors", folder);
        }

        // Writing to a .part file and moving it at the end keeps a cancelled or failed run from
        // leaving a partial model at output.
        var part = output + ".part";
        using (var stream = new FileStream(part, FileMode.Create, FileAccess.Write,
            FileShare.None, bufferSize: 1 << 20))
        using (var w = new BinaryWriter(stream))
        {
            w.Write(Magic);
            w.Write(Get("vocab_size"));
            w.Write(Get("max_source_positions")); // audio_ctx
            w.Write(Get("d_model")); // audio_state
            w.Write(Get("encoder_attention_heads")); // audio_head
            w.Write(Get("encoder_layers")); // audio_layer
            w.Write(Get("max_target_positions")); // text_ctx
            w.Write(Get("d_model")); // text_state
            w.Write(Get("decoder_attention_heads")); // text_head
            w.Write(Get("decoder_layers")); // text_layer
            w.Write(mels); // n_mels
            w.Write(1); // ftype: f16

            // Mel filterbank: n_mels, n_fft, then the weights.
            var filters = MelFilters(mels);
            // Written again after the header because the filterbank block carries its own
            // dimensions.
            w.Write(mels);
            w.Write(FftBins);
            foreach (var value in filters)
            {
                w.Write(value);
            }

            // Vocabulary in token-id order, each piece mapped back to its raw bytes.
            var decoder = ByteDecoder();
            w.Write(vocab.Count);
            // Ordering by id makes a token's position in the file its id; duplicate or missing ids
            // would shift later tokens.
            foreach (var (text, _) in vocab.OrderBy(kv => kv.Value))
            {
                // Each char maps to exactly one byte, so the byte length equals the char count.
                var bytes = new byte[text.Length];
                for (var i = 0; i < text.Length; i++)
                {
                    // A char outside the byte table throws KeyNotFoundException.
                    bytes[i] = decoder[text[i]];
                }

                w.Write(bytes.Length);
                w.Write(bytes);
            }

            // Materialised so the byte total is known before any weights are written.
            var tensors = files.SelectMany(Tensors).ToList();

            // Progress counts every tensor's bytes, dropped ones too, so it
            // reaches 100 %.
            var total = tensors.Sum(t => t.Bytes);
            long done = 0;
            foreach (var tensor in tensors)
            {
                ct.ThrowIfCancellationRequested();
                var target = MapName(tensor.Name);
                if (target is not null)
                {
                    WriteTensor(w, target, tensor);
                }

                done += tensor.Bytes;
                // total of zero would give NaN; a folder whose files hold no tensors reports that.
                progress?.Report((double)done / total);
            }
        }
        // Runs only after the writer is disposed and flushed; a cancellation exception skips it
        // and leaves the .part file behind.
        File.Move(part, output, overwrite: true);
    }

    // Tensor entries of one safetensors file, in on-disk order.
    private static IEnumerable<Tensor> Tensors(string file)
    {
        using var reader = File.OpenRead(file);
        Span<byte> length = stackalloc byte[8];
        reader.ReadExactly(length);
        // The safetensors file opens with an 8-byte little-endian header length, then that many
        // bytes of JSON.
        var headerBytes = BinaryPrimitives.ReadInt64LittleEndian(length);

        var header = new byte[headerBytes];
        reader.ReadExactly(header);
        var nodes = JsonNode.Parse(header)!.AsObject();

        // Data begins immediately after the 8-byte prefix and the header itself.
        var data = 8 + headerBytes;

        var tensors = new List<Tensor>();
        foreach (var (name, node) in nodes)
        {
            // __metadata__ holds string metadata, not a tensor, and has no data_offsets.
            if (name == "__metadata__" || node is null)
            {
                continue;
            }

            var offsets = node["data_offsets"]!.AsArray();
            var start = offsets[0]!.GetValue<long>();
            var end = offsets[1]!.GetValue<long>();
            // data_offsets are relative to the end of the header, so the absolute offset adds the
            // 8-byte prefix and header length.
            tensors.Add(new Tensor(
                file,
                name,
                node["dtype"]!.GetValue<string>(),
                node["shape"]!.AsArray().Select(s => s!.GetValue<long>()).ToArray(),
                data + start,
                end - start));
        }

        // Sequential reads of a large file are faster than seeking in name order.
        return tensors.OrderBy(t => t.Offset);
    }

    private sealed record Tensor(string File, string Name, string Type, long[] Shape, long Offset, long Bytes);

    private static void WriteTensor(BinaryWriter w, string name, Tensor t)
    {
        // Size-1 axes are dropped; a tensor of only such axes keeps one.
        var dims = t.Shape.Where(d => d != 1).ToList();
        if (dims.Count == 0)
        {
            dims.Add(1);
        }

        if (name is "encoder.conv1.bias" or "encoder.conv2.bias")
        {
            // Conv biases are written as [channels, 1] so they broadcast over time; after the
            // reversal below the file lists 1 then channels.
            dims = [dims[0], 1];
        }

        // 1-D tensors, conv biases and positional embeddings stay f32;
        // everything else is written as f16.
        var f32 = dims.Count < 2
            || name is "encoder.conv1.bias" or "encoder.conv2.bias"
                or "encoder.positional_embedding" or "decoder.positional_embedding";

        var utf8 = Encoding.UTF8.GetBytes(name);
        w.Write(dims.Count);
        w.Write(utf8.Length);
        // dtype must agree with what the loop below writes: 0 writes 4-byte floats, 1 writes
        // halves.
        w.Write(f32 ? 0 : 1);
        // Dims go out innermost first, e.g. shape [384, 80, 3] is written 3, 80, 384.
        for (var i = dims.Count - 1; i >= 0; i--)
        {
            w.Write((int)dims[i]);
        }

        w.Write(utf8);

        var source = t.Type switch
        {
            "F32" => 4,
            "F16" or "BF16" => 2,
            _ => throw new NotSupportedException($"{t.Name}: {t.Type}"),
        };

        // Bytes divided by element size gives the element count; a byte count not divisible by it
        // drops the remainder.
        var weights = t.Bytes / source;
        using var input = File.OpenRead(t.File);
        input.Position = t.Offset;

        // Block is counted in elements, so buffers scale by element size: 1 Mi elements is 4 MiB
        // of f32 input.
        var block = 1 << 20;
        var inBuffer = new byte[block * source];
        var outBuffer = new byte[block * (f32 ? 4 : 2)];
        for (long i = 0; i < weights; i += block)
        {
            // The last block may be short; only chunk elements are read and written.
            var chunk = (int)Math.Min(block, weights - i);
            input.ReadExactly(inBuffer, 0, chunk * source);

            for (var j = 0; j < chunk; j++)
            {
                // F16→F32 and F32→F16 round to nearest in both numpy and .NET.
                var value = t.Type switch
                {
                    "F32" => BinaryPrimitives.ReadSingleLittleEndian(inBuffer.AsSpan(j * 4)),
                    "F16" => (float)BinaryPrimitives.ReadHalfLittleEndian(inBuffer.AsSpan(j * 2)),
                    _ => BitConverter.Int32BitsToSingle(
                        BinaryPrimitives.ReadUInt16LittleEndian(inBuffer.AsSpan(j * 2)) << 16),
                };
                if (f32)
                {
                    BinaryPrimitives.WriteSingleLittleEndian(outBuffer.AsSpan(j * 4), value);
                }
                else
                {
                    BinaryPrimitives.WriteHalfLittleEndian(outBuffer.AsSpan(j * 2), (Half)value);
                }
            }

            w.Write(outBuffer, 0, chunk * (f32 ? 4 : 2));
        }
    }

    // Inverse of OpenAI's bytes_to_unicode: lets vocab.json's unicode-escaped
    // BPE pieces round-trip back to the raw UTF-8 bytes the decoder outputs.
    private static Dictionary<char, byte> ByteDecoder()
    {
        var visible = Enumerable.Range('!', '~' - '!' + 1)
            .Concat(Enumerable.Range('¡', '¬' - '¡' + 1))
            .Concat(Enumerable.Range('®', 'ÿ' - '®' + 1)).ToList();
        var mapped = new List<int>(visible);

        // Bytes outside the visible range get code points above 255.
        var extra = 0;
        // Visible bytes keep their own code point; the other 68 bytes get 256, 257, … in byte
        // order, e.g. byte 0 becomes U+0100.
        for (var b = 0; b < 256; b++)
        {
            // List.Contains is linear, which is fine for 256 entries.
            if (!visible.Contains(b))
            {
                visible.Add(b);
                mapped.Add(256 + extra++);
            }
        }

        var decoder = new Dictionary<char, byte>();
        for (var i = 0; i < visible.Count; i++)
        {
            decoder[(char)mapped[i]] = (byte)visible[i];
        }

        return decoder;
    }

    // Slaney-normalised 16 kHz mel filterbank, 400-point FFT (librosa defaults):
    // fft_freqs = i * 16000 / 400
    // mel_f ends = mel_to_hz(mel, htk=False)
    // ramps = mel_f[..., None] - fft_freqs
    // lower = -ramps[..., :-2] / fdiff[:-1, None]
    // upper = ramps[..., 2:] / fdiff[1:, None]
    // weights = np.minimum(lower, upper)
    // enorm = 2.0 / (mel_f[2:n+2] - mel_f[:n])
    // weights *= enorm[:, None]
    public const int FftBins = 201;

    public static float[] MelFilters(int mels)
    {
        // Bin spacing is 16000/400 = 40 Hz, so bins 0..200 span 0 to 8000 Hz, the Nyquist
        // frequency.
        var freqs = Enumerable.Range(0, FftBins).Select(i => i * 16000d / 400).ToArray();
        var minMel = HzToMel(0);
        var maxMel = HzToMel(8000);
        // mels + 2 edges give each filter a left, centre and right point; for 80 mels, 82 points
        // evenly spaced in mel.
        var melPoints = Enumerable.Range(0, mels + 2)
            .Select(i => MelToHz(minMel + (maxMel - minMel) * i / (mels + 1))).ToArray();

        var result = new float[mels * FftBins];
        for (var m = 0; m < mels; m++)
        {
            // Slaney normalisation: each triangle is scaled by 2 over its width in Hz so all
            // filters have equal area.
            var enorm = 2.0 / (melPoints[m + 2] - melPoints[m]);
            for (var f = 0; f < FftBins; f++)
            {
                var lower = (freqs[f] - melPoints[m]) / (melPoints[m + 1] - melPoints[m]);
                var upper = (melPoints[m + 2] - freqs[f]) / (melPoints[m + 2] - melPoints[m + 1]);
                // Negative ramp values outside the triangle are clamped to zero.
                result[m * FftBins + f] = (float)(Math.Max(0, Math.Min(lower, upper)) * enorm);
            }
        }

        return result;
    }

    private const double FSp = 200.0 / 3; // 66 2/3 Hz per mel below 1 kHz
    private const double MinLogHz = 1000;
    private const double MinLogMel = MinLogHz / FSp; // 15
    /// <summary>
    /// Above 1 kHz the scale is logarithmic, 27 mels per factor 6.4.
    /// </summary>
    private static readonly double LogStep = Math.Log(6.4) / 27;

    /// <summary>
    /// Below 1 kHz the scale is linear, so 1000 Hz is exactly mel 15 on both branches.
    /// </summary>
    private static double HzToMel(double f) => f >= MinLogHz
        ? MinLogMel + Math.Log(f / MinLogHz) / LogStep
        : f / FSp;

    private static double MelToHz(double m) => m >= MinLogMel
        ? MinLogHz * Math.Exp(LogStep * (m - MinLogMel))
        : FSp * m;

    // Reads the mel filterbank back out of a converted .bin, in the layout it
    // was written with.
    public static float[] ReadMelFilters(string ggml)
    {
        using var r = new BinaryReader(File.OpenRead(ggml));
        if (r.ReadInt32() != Magic)
        {
            throw new InvalidDataException("not a ggml model");
        }

        // Skips the ten model fields plus ftype; n_mels here precedes the filterbank's own copy
        // read next.
        for (var i = 0; i < 11; i++)
        {
            r.ReadInt32(); // vocab, ctx, state, head, layer ×2, n_mels, ftype
        }

        // The filterbank's n_mels and n_fft, e.g. 80 × 201 = 16080 floats.
        var bins = r.ReadInt32();
        var buckets = r.ReadInt32();
        var result = new float[bins * buckets];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = r.ReadSingle();
        }

        return result;
    }
}

public sealed record Caption(int Track, double At, string Language, string Text);
