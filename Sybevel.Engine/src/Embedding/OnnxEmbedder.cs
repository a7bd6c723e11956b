using FastBertTokenizer;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Microsoft.Extensions.Options;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Sybevel.Engine.Embedding;

/// <summary>
/// Local semantic embedding: an ONNX model plus its WordPiece vocabulary via FastBertTokenizer,
/// batched runs padded to the longest input, first-token pooling + L2 normalization.
/// Exposes IEmbeddingGenerator&lt;string,Embedding&lt;float&gt;&gt; (384-dim, max 512 tokens, normalized).
/// Assets live at models/{EmbeddingModelId}/{EmbeddingOnnxFilename or EmbeddingOnnxFilenameDml}
/// with vocab.txt beside them; filenames come from configuration rather than being hard-coded.
/// The CPU path runs at roughly a quarter of the logical cores with intra-op spinning disabled;
/// the DirectML path disables ORT's memory pattern.
/// </summary>
public sealed class OnnxEmbedder : IEmbeddingGenerator<string, Embedding<float>>, IBulkEmbedder
{
    /// <summary>Embedding dimensionality.</summary>
    public const int EmbeddingDim = 384;

    /// <summary>Maximum tokens per input.</summary>
    public const int MaxTokens = 512;

    /// <summary>
    /// Inputs run through the model 16 at a time, e.g. 40 texts become runs of 16, 16 and 8.
    /// </summary>
    private const int DefaultBatchSize = 16;
    /// <summary>
    /// At most 8 tokenizers are kept between uses; each one holds its own loaded vocabulary.
    /// </summary>
    private const int TokenizerPoolMax = 8;

    private readonly InferenceSession _session;
    private readonly ObjectPool<BertTokenizer> _tokenizerPool;
    private readonly ILogger<OnnxEmbedder> _logger;
    /// <summary>
    /// One RunOptions instance is shared by every run and disposed together with the session.
    /// </summary>
    private readonly RunOptions _runOptions = new RunOptions();

    public bool IsAvailable => true;

    public int Dimension => EmbeddingDim;

    public string ModelId { get; }

    public string? ActiveModelId => ModelId;

    public OnnxEmbedder(IOptions<SybevelOptions> options, ILogger<OnnxEmbedder> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        _logger = logger;
        ModelId = options.Value.EmbeddingModelId;

        var modelsDir = options.Value.ModelsDirectory;
        // A relative ModelsDirectory resolves against the application base directory, not the
        // working directory.
        if (!Path.IsPathRooted(modelsDir))
            modelsDir = Path.Combine(AppContext.BaseDirectory, modelsDir);
        // Null means CPU; the value is trimmed and lower-cased, so " DML " selects DirectML, and
        // any other value falls back to CPU.
        var executionProvider = (options.Value.EmbeddingExecutionProvider ?? "cpu").Trim().ToLowerInvariant();
        var dml = executionProvider == "dml";
        var modelDir = Path.Combine(modelsDir, ModelId);
        var onnxFilename = dml ? options.Value.EmbeddingOnnxFilenameDml : options.Value.EmbeddingOnnxFilename;
        var onnxPath = Path.Combine(modelDir, onnxFilename);
        var vocabPath = Path.Combine(modelDir, "vocab.txt");

        // Both assets are checked before the session is built, so a missing file fails
        // construction with the offending path.
        if (!File.Exists(onnxPath))
            throw new FileNotFoundException($"Embedding model not found: {onnxPath}", onnxPath);
        if (!File.Exists(vocabPath))
            throw new FileNotFoundException($"Tokenizer vocab not found: {vocabPath}", vocabPath);

        using var sessionOptions = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        };

        if (dml)
        {
            // DirectML: memory pattern off — batches are shape-variable, so a cached execution
            // plan would pin whichever shape first ran.
            sessionOptions.EnableMemoryPattern = false;
            var deviceId = options.Value.EmbeddingDmlDeviceId;
            sessionOptions.AppendExecutionProvider_DML(deviceId);
            _logger.LogInformation("Loading ONNX model {Path} on DirectML (device {Device})", onnxPath, deviceId);
        }
        else
        {
            // e.g. 16 logical cores give 4 threads; 3 or fewer give 1.
            sessionOptions.IntraOpNumThreads = CpuThreadsFor(Environment.ProcessorCount);
            // A single inter-op thread matches the sequential execution mode set above.
            sessionOptions.InterOpNumThreads = 1;
            // The default intra-op pool spin-waits between nodes and burns CPU on a shared machine;
            // disabling spin lets idle workers park.
            sessionOptions.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
            _logger.LogInformation("Loading ONNX model {Path} on CPU", onnxPath);
        }

        _session = new InferenceSession(onnxPath, sessionOptions);
        // Let the CPU arena shrink after each run instead of staying at its high-water mark.
        _runOptions.AddRunConfigEntry("memory.enable_memory_arena_shrinkage", "cpu:0");

        // Creating a tokenizer reads the vocab file, so tokenizers are pooled and reused across
        // batches rather than rebuilt per call.
        _tokenizerPool = new DefaultObjectPool<BertTokenizer>(
            new BertTokenizerPooledObjectPolicy(vocabPath), TokenizerPoolMax);

        _logger.LogInformation("Embedder ready: {ModelId} ({Dim}-dim, max {MaxTokens} tokens)",
            ModelId, EmbeddingDim, MaxTokens);

        Metadata = new EmbeddingGeneratorMetadata(
            providerName: "OnnxEmbedder", providerUri: null, defaultModelId: ModelId,
            defaultModelDimensions: EmbeddingDim);
    }

    public EmbeddingGeneratorMetadata Metadata { get; }

    public Task<GeneratedEmbeddings<Embedding<float>>> GenerateAsync(
        IEnumerable<string> values,
        EmbeddingGenerationOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var inputs = values as IList<string> ?? values.ToList();
        return Task.Run(() =>
        {
            var results = new List<Embedding<float>>(inputs.Count);
            // Cancellation is checked only between batches; a batch already running completes.
            for (var i = 0; i < inputs.Count; i += DefaultBatchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var take = Math.Min(DefaultBatchSize, inputs.Count - i);
                var batch = new string[take];
                for (var j = 0; j < take; j++) batch[j] = inputs[i + j];
                foreach (var v in EmbedBatch(batch))
                    results.Add(new Embedding<float>(v) { ModelId = ModelId });
            }
            return new GeneratedEmbeddings<Embedding<float>>(results);
        }, cancellationToken);
    }

    /// <summary>
    /// Synchronous embedding for the indexing path.
    /// </summary>
    public float[][] EmbedSync(IReadOnlyList<string> texts)
    {
        ArgumentNullException.ThrowIfNull(texts);
        // An empty input returns an empty array without touching the session.
        if (texts.Count == 0) return [];
        var results = new float[texts.Count][];
        for (var i = 0; i < texts.Count; i += DefaultBatchSize)
        {
            var take = Math.Min(DefaultBatchSize, texts.Count - i);
            var batch = new string[take];
            for (var j = 0; j < take; j++) batch[j] = texts[i + j];
            // The batch's vectors land at offset i, so output order matches input order.
            Array.Copy(EmbedBatch(batch), 0, results, i, take);
        }
        return results;
    }

    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        if (serviceKey is not null)
            return null;
        if (serviceType == typeof(EmbeddingGeneratorMetadata)) return Metadata;
        return serviceType.IsInstanceOfType(this) ? this : null;
    }

    public void Dispose()
    {
        _session.Dispose();
        _runOptions.Dispose();
    }

    /// <summary>CPU intra-op thread default: roughly a quarter of the logical cores (minimum one).</summary>
    public static int CpuThreadsFor(int logicalCores) =>
        Math.Max(1, logicalCores / 4);

    /// <summary>
    /// Runs one inference batch: encode every text, pad to the longest, take each row's first-token
    /// vector from the first output, then L2-normalize.
    /// </summary>
    private float[][] EmbedBatch(string[] texts)
    {
        var n = texts.Length;
        // Buffers are sized to MaxTokens, so no input contributes more than 512 ids.
        var allIds = new long[n][];
        var allMasks = new long[n][];
        var longest = 1; // at least the [CLS] token survives

        // Encode every text first, with genuine (unpadded) per-item lengths, then pad the batch to
        // the longest.
        var tokenizer = _tokenizerPool.Get();
        try
        {
            for (var i = 0; i < n; i++)
            {
                var inputIds = new long[MaxTokens];
                var attentionMask = new long[MaxTokens];
                // produced counts the real tokens; positions past it stay 0 in both ids and mask,
                // so the padding is masked out.
                var produced = tokenizer.Encode(texts[i], inputIds.AsSpan(), attentionMask.AsSpan());
                allIds[i] = inputIds;
                allMasks[i] = attentionMask;
                if (produced > longest) longest = produced;
            }
        }
        finally
        {
            _tokenizerPool.Return(tokenizer);
        }

        // e.g. three texts of 5, 12 and 7 tokens give a 3x12 tensor (36 elements), copying the
        // first 12 entries of each 512-long buffer.
        var batchLen = n * longest;
        var flatIds = new long[batchLen];
        var flatMask = new long[batchLen];
        // Token types stay all zero: every input is a single segment.
        var flatTypes = new long[batchLen];
        for (var i = 0; i < n; i++)
        {
            Array.Copy(allIds[i], 0, flatIds, i * longest, longest);
            Array.Copy(allMasks[i], 0, flatMask, i * longest, longest);
        }

        var dims = new[] { n, longest };
        var idTensor = new DenseTensor<long>(flatIds.AsMemory(), dims);
        var maskTensor = new DenseTensor<long>(flatMask.AsMemory(), dims);
        var typeTensor = new DenseTensor<long>(flatTypes.AsMemory(), dims);

        var inputs = new List<NamedOnnxValue>(3)
        {
            NamedOnnxValue.CreateFromTensor("input_ids", idTensor),
            NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor),
            NamedOnnxValue.CreateFromTensor("token_type_ids", typeTensor),
        };

        // All outputs are requested, but only results[0] is read; it must be shaped [batch,
        // sequence, hidden] with hidden of at least 384.
        using var results = _session.Run(inputs, _session.OutputNames, _runOptions);

        var hidden = results[0].AsTensor<float>();
        var embeddings = new float[n][];
        for (var i = 0; i < n; i++)
        {
            var pooled = new float[EmbeddingDim];
            for (var d = 0; d < EmbeddingDim; d++)
                pooled[d] = hidden[i, 0, d];

            // L2-normalize the vector (divide by sqrt(sum x_i^2); guarded against a zero vector).
            double sumSq = 0.0;
            for (var d = 0; d < EmbeddingDim; d++)
                sumSq += (double)pooled[d] * (double)pooled[d];
            var norm = (float)Math.Sqrt(sumSq);
            // An all-zero vector is left as is rather than divided by a near-zero norm, so it
            // stays zero instead of becoming unit length.
            if (norm > 1e-9f)
                for (var d = 0; d < EmbeddingDim; d++)
                    pooled[d] /= norm;
            embeddings[i] = pooled;
        }

        return embeddings;
    }

    private sealed class BertTokenizerPooledObjectPolicy : IPooledObjectPolicy<BertTokenizer>
    {
        private readonly string _vocabPath;

        public BertTokenizerPooledObjectPolicy(string vocabPath) => _vocabPath = vocabPath;

        public BertTokenizer Create()
        {
            var tokenizer = new BertTokenizer();
            tokenizer.LoadVocabularyAsync(_vocabPath, true).GetAwaiter().GetResult();
            return tokenizer;
        }

        /// <summary>
        /// Every returned tokenizer is accepted for reuse, up to the pool maximum.
        /// </summary>
        public bool Return(BertTokenizer obj) => true;
    }
}
