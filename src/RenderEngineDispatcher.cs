/*
 * Routes each job to the Cycles or LuxCore executor by its Engine string and forwards render and
 * compose calls to the chosen one. Before a Cycles render, idle hosts in the optional LuxCore pool
 * are released.
 */
namespace Teltazo.Rendering;

/// <summary>Selects the renderer for a queued job by its engine.</summary>
public sealed class RenderEngineDispatcher : IStagedRenderJobExecutor
{
    readonly IStagedRenderJobExecutor cycles, luxCore;readonly LuxCorePersistentHostPool? luxCoreHosts;
    public RenderEngineDispatcher(IStagedRenderJobExecutor cycles,IStagedRenderJobExecutor luxCore,LuxCorePersistentHostPool? luxCoreHosts=null){this.cycles=cycles;this.luxCore=luxCore;this.luxCoreHosts=luxCoreHosts;}
    /// <summary>
    /// An unknown engine throws InvalidDataException, and the LuxCore arm throws only when no
    /// LuxCore executor was supplied.
    /// </summary>
    IStagedRenderJobExecutor For(CyclesJob job)=>job.Engine switch
    {
        "CYCLES_DIRECT"=>cycles,
        "LUXCORE_HEADLESS"=>luxCore ?? throw new InvalidOperationException("Install the LuxCore worker runtime to render this job."),
        _=>throw new InvalidDataException("Unsupported render engine: "+job.Engine)
    };
    public async Task ExecuteAsync(CyclesJob job,string scene,string frame,string working,Action<CyclesProgress> progress,Func<string,int,CancellationToken,Task>? preview,CancellationToken token)
    {
        var image=await RenderAsync(job,scene,frame,working,progress,preview,token);
        await ComposeAsync(job,working,image,token);
    }
    public async Task<CyclesImage> RenderAsync(CyclesJob job,string scene,string frame,string working,Action<CyclesProgress> progress,Func<string,int,CancellationToken,Task>? preview,CancellationToken token)
    {
        if(job.Engine=="CYCLES_DIRECT"&&luxCoreHosts!=null)await luxCoreHosts.ReleaseIdleAsync();
        return await For(job).RenderAsync(job,scene,frame,working,progress,preview,token);
    }
    /// <summary>
    /// The executor is chosen again from the same job, so composition runs on the engine that
    /// rendered it.
    /// </summary>
    public Task ComposeAsync(CyclesJob job,string working,CyclesImage image,CancellationToken token)=>For(job).ComposeAsync(job,working,image,token);
}
