/// <summary>
/// GGUF text models offered for download and the llama.cpp Windows release zips that hold llama-server.exe.
/// </summary>
public static class LocalModelCatalog
{
    public sealed class GgufEntry
    {
        public string Id;
        public string Title;
        public string FileName;
        public string SizeHint;
        public string DownloadUrl;
    }

    public static readonly GgufEntry[] TextModels =
    {
        new GgufEntry
        {
            Id = "qwen2.5-0.5b",
            Title = "Qwen2.5 0.5B Instruct (fastest)",
            FileName = LocalAiEnginePaths.DefaultModelFile,
            SizeHint = "~400 MB",
            DownloadUrl = "https://huggingface.co/Qwen/Qwen2.5-0.5B-Instruct-GGUF/resolve/main/qwen2.5-0.5b-instruct-q4_k_m.gguf",
        },
    };

    /// <summary>Tried in order until one downloads.</summary>
    public static readonly string[] EngineZipUrls =
    {
        "https://github.com/ggml-org/llama.cpp/releases/download/b5600/llama-b5600-bin-win-cpu-x64.zip",
        "https://github.com/ggml-org/llama.cpp/releases/download/b4600/llama-b4600-bin-win-avx2-x64.zip",
    };
}
