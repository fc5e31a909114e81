/*
 * Holds a fixed catalog of downloadable GGUF models, each with a URL, byte size, digest and memory
 * minimum, and answers setup-screen questions from it. It recommends a model for a memory size,
 * tests whether a model fits, and lists what to offer under a plan. It also picks the pinned
 * runtime archive by processor architecture and screens archive entry paths before extraction.
 * Everything is static and stateless; callers pass memory in gigabytes and whether the plan is
 * Pro.
 */
using System.Runtime.InteropServices;
using Dalrovan.Core.Plans;

namespace Dalrovan.Core.Assistant;

/// <summary>
/// The local-AI catalog: which GGUF weights the Local AI engine offers and the pinned
/// llama.cpp runtime that runs them. Each model is offered only where its
/// <see cref="LocalModel.MinRamGB"/> is met.
/// </summary>
public static class LocalModels
{
    /// <summary>
    /// The catalog, recommended model first. Pure data: URLs, sizes, and digests are
    /// fixed here.
    /// </summary>
    public static readonly IReadOnlyList<LocalModel> Catalog =
    [
        new("qwen3_8b", "Qwen3 8B (recommended)", "Qwen3-8B-Q4_K_M.gguf",
            Hf("Qwen/Qwen3-8B-GGUF", "7c41481f57cb95916b40956ab2f0b139b296d974",
               "Qwen3-8B-Q4_K_M.gguf"), 5027783488,
            "d98cdcbd03e17ce47681435b5150e34c1417f50b5c0019dd560e4882c5745785", 16,
            "Best at using Dalrovan's tools. For PCs with 16 GB of memory or more.",
            "Apache-2.0"),
        new("qwen3_4b", "Qwen3 4B (fast)", "Qwen3-4B-Q4_K_M.gguf",
            Hf("Qwen/Qwen3-4B-GGUF", "bc640142c66e1fdd12af0bd68f40445458f3869b",
               "Qwen3-4B-Q4_K_M.gguf"), 2497280256,
            "7485fe6f11af29433bc51cab58009521f205840f5b4ae3a32fa7f92e8534fdf5", 8,
            "Quicker and smaller; good at tools. For 8 GB PCs.", "Apache-2.0"),
        new("gemma4_e2b", "Gemma 4 E2B", "gemma-4-E2B-it-Q4_0.gguf",
            Hf("ggml-org/gemma-4-E2B-it-GGUF", "2a8538c2e2d4687953a86c422c7c623cfd022880",
               "gemma-4-E2B-it-Q4_0.gguf"), 2841481184,
            "8e30dff3ac4c8434c49a7036fa15564bdbb6044e42bf04550bf1a096ad7e6a52", 8,
            "The same model Dalrovan for Android recommends.", "Apache-2.0 (Gemma 4)"),
        new("gemma4_e4b", "Gemma 4 E4B", "gemma-4-E4B-it-Q4_0.gguf",
            Hf("ggml-org/gemma-4-E4B-it-GGUF", "8903cb408c7df39cde2ed15fac397e6d7be92951",
               "gemma-4-E4B-it-Q4_0.gguf"), 4590807392,
            "a555b900214b477d8880e7832e0b8925e139b0159640036b09fe472b6f2097f2", 16,
            "Gemma 4's larger model, as on Android's flagship setting.", "Apache-2.0 (Gemma 4)"),
    ];

    /// <summary>
    /// Builds the download URL at a fixed commit rather than a branch name, from the repository,
    /// commit and file name that each catalog entry supplies.
    /// </summary>
    private static string Hf(string repo, string commit, string file) =>
        $"https://huggingface.co/{repo}/resolve/{commit}/{file}?download=true";

    /// <summary>The catalog entry with this id, or null.</summary>
    public static LocalModel? Find(string id) => Catalog.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// The pinned llama.cpp runtime release for this machine's architecture. x64 uses
    /// the Vulkan build; ARM64 uses the CPU build.
    /// </summary>
    public static LocalRuntime RuntimeFor(Architecture arch) => arch == Architecture.Arm64
        ? new LocalRuntime("b12489",
            "https://github.com/ggml-org/llama.cpp/releases/download/b12489/llama-b12489-bin-win-cpu-arm64.zip",
            13762270, "32813598e4af493e036fee1731f4d4f42e66f803e6f24f4b7021520a020ab824")
        : new LocalRuntime("b12489",
            "https://github.com/ggml-org/llama.cpp/releases/download/b12489/llama-b12489-bin-win-vulkan-x64.zip",
            38524399, "ed53eb97dffafc88e0b4c02287d701b9b607c4d06898da9d7b0261063d2b8fd6");

    /// <summary>
    /// The recommended model for this machine's memory: Qwen3 8B from 15.5&#160;GB up,
    /// otherwise Qwen3 4B.
    /// </summary>
    public static LocalModel Recommended(double memoryGB) =>
        memoryGB >= 15.5 ? Catalog[0] : Catalog[1];

    /// <summary>
    /// Whether this machine has enough memory to run the model, with half a gigabyte of
    /// grace: totals read just under the nominal size still fit.
    /// </summary>
    public static bool Fits(LocalModel m, double memoryGB) => memoryGB >= m.MinRamGB - 0.5;

    /// <summary>
    /// What the selection screens may offer: the models this machine can run, minus the
    /// Pro-only ones when the plan is not Pro. The recommended model is always first;
    /// when nothing fits, Qwen3 4B is offered alone.
    /// </summary>
    public static IReadOnlyList<LocalModel> SetupChoices(double memoryGB, bool pro)
    {
        // Keeps catalog order and applies two tests: memory, through Fits and its half-gigabyte
        // grace, and plan, where a non-Pro plan drops any id listed in PlanLimits.ProModelIds.
        // Example: 15.6 GB passes every entry's memory test, because 16 - 0.5 = 15.5.
        var fits = Catalog.Where(m => Fits(m, memoryGB) && (pro || !PlanLimits.ProModelIds.Contains(m.Id)))
            .ToList();
        if (fits.Count == 0)
        {
            // When nothing passes, for example at 6 GB, which is below every entry's 7.5 GB
            // threshold, the second catalog entry is returned anyway, so the list is never empty.
            return [Catalog[1]];
        }

        var ordered = new List<LocalModel>();
        // OrderByDescending on a bool moves the entry equal to Recommended(memoryGB) ahead of the
        // rest, and the stable sort leaves the others in catalog order. Example: at 12 GB the
        // recommendation is the second entry, and the second and third pass, so they come back in
        // that order.
        ordered.AddRange(fits.OrderByDescending(m => m == Recommended(memoryGB)));
        return ordered;
    }

    /// <summary>
    /// Whether a path inside a downloaded archive is safe to extract under the runtime
    /// directory: no escaping entries (<c>..</c>), absolute paths, or drive designators.
    /// </summary>
    public static bool IsSafeEntry(string entry)
    {
        // Backslashes become slashes so both separator styles get the same checks. Empty names,
        // leading slashes, any colon (for example C:) and any segment exactly equal to .. are then
        // rejected. Example: a\..\b becomes a/../b and is rejected, while a/..b passes.
        var normalized = entry.Replace('\\', '/');
        return normalized.Length > 0
               && !normalized.StartsWith('/')
               && !normalized.Contains(':')
               && !normalized.Split('/').Contains("..");
    }
}
