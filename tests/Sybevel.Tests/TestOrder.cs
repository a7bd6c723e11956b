// The tests share process-wide state: the sandbox environment variable, the one Avalonia UI thread,
// and native libraries (PDFium, ONNX Runtime, Skia, SQLite extensions) that are not all safe to start
// from several threads at once. Test classes therefore run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
