/*
 * Renders a job by driving a Python LuxCore controller process over a loopback TCP socket, then
 * hands the beauty image to the shared compositor. RenderAsync first waits on the optional
 * adaptive gate and slot semaphore. RunAsync then leases or launches a controller host keyed by
 * scene and sends it the start message. It configures environment, materials and tasks, polls
 * status until sample targets are met, and saves each pass as an EXR in the working directory.
 * Every request goes through SendAsync, which opens a new connection per command and frames header
 * and reply with a 4-byte little-endian length.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Teltazo.Rendering;

/// <summary>Executes render jobs through a persistent native LuxCore controller process.</summary>
public sealed partial class LuxCoreJobExecutor : IStagedRenderJobExecutor
{
    /// <summary>
    /// When slots or adaptiveSlots is null, RenderAsync skips that wait; when luxCoreHosts is null,
    /// each run starts its own controller and disposes it at the end.
    /// </summary>
    string controller, runtime; SemaphoreSlim? slots; CyclesCompositorPool? compositors; AdaptiveConcurrencyGate? adaptiveSlots; bool cpuOnly;
    readonly CyclesPersistentHostPool? cyclesHosts;
    readonly LuxCorePersistentHostPool? luxCoreHosts;
    public LuxCoreJobExecutor(string controller, string runtime, SemaphoreSlim? slots, CyclesCompositorPool? compositors, AdaptiveConcurrencyGate? adaptiveSlots, bool cpuOnly = false, CyclesPersistentHostPool? cyclesHosts = null, LuxCorePersistentHostPool? luxCoreHosts = null)
    { this.controller=controller; this.runtime=runtime; this.slots=slots; this.compositors=compositors; this.adaptiveSlots=adaptiveSlots; this.cpuOnly=cpuOnly; this.cyclesHosts=cyclesHosts; this.luxCoreHosts=luxCoreHosts; }
    /// <summary>
    /// True only when every listed relative path exists under directory; only presence is checked,
    /// not contents.
    /// </summary>
    public static bool IsInstalled(string directory) => new[]{"camera_controller.py","controller_theme.py","local_ao.py","local_ao_mesh.py","persistent_scene.py","scene.scn","render.cfg","hdre_055.hdr","python/python.exe","runtime/pyluxcore/pyluxcore.pyd","runtime/bin/luxcore.dll"}.All(relative=>File.Exists(Path.Combine(directory,relative)));
    /// <summary>
    /// Composition needs the image that the render returns, so the two steps run one after the
    /// other.
    /// </summary>
    public async Task ExecuteAsync(CyclesJob job,string scene,string frame,string working,Action<CyclesProgress> progress,Func<string,int,CancellationToken,Task>? preview,CancellationToken token)
    { var image=await RenderAsync(job,scene,frame,working,progress,preview,token); await ComposeAsync(job,working,image,token); }
    public Task ComposeAsync(CyclesJob job,string working,CyclesImage image,CancellationToken token)=>CyclesOutput.ComposeAsync(runtime,working,job,image,token:token,compositors:compositors);
    public async Task<CyclesImage> RenderAsync(CyclesJob job,string scene,string frame,string working,Action<CyclesProgress> progress,Func<string,int,CancellationToken,Task>? preview,CancellationToken token)
    {
        // Reported at 3% before any waiting, so a queued job still shows activity.
        progress(new(3,0,"Waiting for LuxCore render slot",job.Device));
        // The admission is disposed when the method returns, so the adaptive gate stays held for
        // the whole run and is released after the slot semaphore.
        using var admission=adaptiveSlots==null?null:await adaptiveSlots.EnterAsync(token);
        // The wait comes before the try, so a wait cancelled here never releases a slot it did not
        // take.
        if(slots!=null)await slots.WaitAsync(token);
        // Idle Cycles hosts are released before the LuxCore run starts.
        try { if(cyclesHosts!=null)await cyclesHosts.ReleaseIdleAsync(); return await RunAsync(job,scene,frame,working,progress,preview,token); } finally { slots?.Release(); }
    }
    async Task<CyclesImage> RunAsync(CyclesJob job,string scene,string frame,string working,Action<CyclesProgress> progress,Func<string,int,CancellationToken,Task>? preview,CancellationToken token)
    {
        // A job with no "Luxcore" recipe object fails before any process is started.
        var recipe=job.Recipe["Luxcore"]?.AsObject()??throw new InvalidDataException("Missing LuxCore job recipe.");
        // Without an explicit BeautySamples entry, the beauty layer defaults to a quarter of the
        // job samples. With Samples=256 that gives 64 < 256 and throws, so the recipe must set
        // BeautySamples to at least the main count.
        if(LayerSamples(job,"BeautySamples")<job.Samples)throw new InvalidDataException("LuxCore compositor passes must use the main sample count.");
        var python=Path.Combine(runtime,"python","python.exe");
        // A port is reserved per run for a fresh host; once a host is leased, commands go to that
        // host's own port, since a reused host listens on the port of the run that started it.
        int port=RenderPortAllocator.Reserve();
        bool ephemeral=recipe["EphemeralMaterials"]?.GetValue<bool>()==true;
        // The camera-program key is built only for ephemeral runs that carry both a scene
        // directory and a camera program.
        string? hint=recipe["SceneDirectory"]?.GetValue<string>(),camera=recipe["CameraProgram"]?.GetValue<string>(),key=ephemeral&&hint!=null&&camera!=null?RenderSceneCacheIdentity.ForCameraProgram(hint,camera,"luxcore-direct",submit:ephemeral?0:null):null;
        // Otherwise the cache identity comes from the frame and from the parent of the scene
        // directory, or from the frame path when there is no directory hint.
        string sceneKey=key??RenderSceneCacheIdentity.Required(frame,"luxcore",(hint==null?null:Directory.GetParent(hint)?.FullName)??frame);
        // The controller script and port are passed as arguments, and runtime/bin is placed ahead
        // of the inherited PATH.
        var start=new ProcessStartInfo(python){WorkingDirectory=runtime,UseShellExecute=false,CreateNoWindow=true};start.ArgumentList.Add(controller);start.ArgumentList.Add(port.ToString());start.EnvironmentVariables["PATH"]=Path.Combine(runtime,"runtime","bin")+Path.PathSeparator+(Environment.GetEnvironmentVariable("PATH")??"");
        string hostLog=Path.Combine(working,"LuxCoreHost.log");
        // The scene cache lease is taken before the process starts. If launching fails, the lease
        // is disposed; on success the new host owns it.
        Func<Task<LuxCorePersistentHostPool.Host>> create=()=> { var cache=RenderSceneCacheLease.Acquire(scene);try{return Task.FromResult(new LuxCorePersistentHostPool.Host(sceneKey,Process.Start(start)??throw new IOException("Unable to launch the LuxCore controller."),port,hostLog,cache));}catch{cache.Dispose();throw;} };
        // Command reads the port variable when called, not when defined, so after the reassignment
        // below every command goes to the leased host's port.
        LuxCorePersistentHostPool.Host host;Task<JsonObject> Command(object command)=>SendAsync(port,JsonSerializer.SerializeToNode(command)!.AsObject(),null,token);
        void Log(string message)=>File.AppendAllText(Path.Combine(working,"Stages.log"),$"{DateTimeOffset.UtcNow:O} LuxCore: {message}\r\n",new UTF8Encoding(false));
        async Task Save(string name,string output)
        {
            // Save retries only IOException, which covers both an error reply from SendAsync and a
            // missing or empty output file. The filter lets attempts 0 to 6 retry, so there are at
            // most 8 tries 300 ms apart before the error propagates.
            string path=Path.Combine(working,name);int attempt=0;
            while(true)
            {
                try{await Command(new{cmd="save_output",path,output,clip_max=0});if(!File.Exists(path)||new FileInfo(path).Length==0)throw new IOException("LuxCore produced no "+name);break;}
                catch(IOException) when(attempt++<7){await Task.Delay(300,token);}
            }
        }
        // Polls the controller every 350 ms until it reports a finished render with at least
        // target samples. Progress is mapped into the first..last percent range, and
        // TimeoutException is thrown once limit elapses.
        async Task Track(int target,int first,int last,string stage,TimeSpan limit,bool beauty=false)
        {
            JsonObject? status=null;var clock=Stopwatch.StartNew();double lastPreview=-10;
            while(clock.Elapsed<limit)
            {
                // A dead controller would otherwise only show up as repeated connection errors
                // until the time limit.
                token.ThrowIfCancellationRequested();if(host.Process.HasExited)throw new IOException("LuxCore exited during "+stage);
                // Transport errors count as the controller still starting up; the loop waits and
                // retries within the same time limit.
                try{status=await Command(new{cmd="status"});}catch(Exception e) when(e is SocketException or IOException or TimeoutException){progress(new(first,0,stage+": waiting for controller",job.Device));await Task.Delay(350,token);continue;}
                if(status["restart_error"] is JsonValue failure && !string.IsNullOrWhiteSpace(failure.ToString()))throw new InvalidOperationException(stage+": "+failure);
                // A status counts as completed when it reports passes and is not busy. Its sample
                // count comes from "samples" or else "passes"; while busy, the count is
                // restart_samples or 0.
                bool completed=status["passes"]!=null&&status["busy"]?.GetValue<bool>()!=true;int samples=(completed?(status["samples"]??status["passes"])!.GetValue<int>():status["restart_samples"]?.GetValue<int>()??0);
                // Worked example: target 128 with 64 samples gives fraction 0.5, which for the
                // beauty range 34..58 reports 34+(int)(24*0.5)=46.
                string? device=status["render_backend"]?.GetValue<string>()??job.Device;double fraction=target==0?0:Math.Clamp(samples/(double)target,0,1);string detail=completed?$"{stage} on {device}: {samples}/{target} samples":stage+": "+(status["restart_stage"]?.ToString()??"preparing");
                // While local AO visibility is being computed, the fraction is replaced with
                // 0.8–1.0 of the range; done=0.5 gives 0.9.
                if(status["local_ao_progress"] is JsonValue visible&&!completed){double done=Math.Clamp(visible.GetValue<double>(),0,1);string id=status["local_ao_backend"]?.GetValue<string>()??"AO";fraction=0.8+0.2*done;detail+=$"; {id} visibility {done:P0}";}
                progress(new(first+(int)((last-first)*fraction),samples,detail,device));
                if(completed&&samples>=target)return;
                // Previews apply to beauty only, need at least 4 samples and come at least 10 s
                // apart. lastPreview starts at -10 so the first preview can appear immediately.
                if(beauty&&preview!=null&&completed&&samples>=4&&clock.Elapsed.TotalSeconds-lastPreview>=10)
                {
                    lastPreview=clock.Elapsed.TotalSeconds;
                    await Save("Preview.exr","rgba_linear");
                    if(job.Recipe["HdriBackground"]?.GetValue<bool>()==true)await Save("Background.exr","background_linear");
                    // The preview is composed from the freshly saved Preview.exr with the current
                    // sample count, and the resulting path is handed to the caller's callback.
                    string incremental=await CyclesOutput.ComposeAsync(runtime,working,job,new CyclesImage(Path.Combine(working,"Preview.exr"),samples),preview:true,token,compositors);
                    await preview(incremental,samples,token);
                }
                await Task.Delay(350,token);
            }
            throw new TimeoutException(stage+" timed out.");
        }
        // With a pool, a host already holding the same scene key is reused; otherwise create
        // launches a new one.
        host=luxCoreHosts!=null?await luxCoreHosts.GetOrCreateAsync(sceneKey,create,token):await create();
        port=host.Port;
        try
        {
            progress(new(15,0,"Starting LuxCore controller",job.Device));
            progress(new(20,0,"Updating LuxCore scene",job.Device));
            // The start message is sent as stored: the JSON header from LuxCoreStart.json followed
            // by the raw bytes of LuxCoreStart.bin. The reply reports the host's current
            // environment state.
            JsonObject environmentStatus=await SendAsync(port,JsonNode.Parse(File.ReadAllBytes(Path.Combine(working,"LuxCoreStart.json")))!.AsObject(),File.ReadAllBytes(Path.Combine(working,"LuxCoreStart.bin")),token);
            // A reload needs PreviousHdriPath and program_environment set, plus either a different
            // HDRI file by full path or a luminance gap of at least 1.0. For example, host 2.0
            // against previous 0.5 gives 1.5, which triggers a reload.
            bool reloadHdri=recipe["PreviousHdriPath"]?.GetValue<string>()is {} oldHdri&&recipe["program_environment"]?.GetValue<bool>()is true&&(Path.GetFullPath(environmentStatus["hdri_file"]?.GetValue<string>()??"")!=Path.GetFullPath(recipe["HdriPath"]?.GetValue<string>()??"")||Math.Abs((environmentStatus["hdri_luminance"]?.GetValue<double>()??1.0)-(recipe["PreviousHdriLuminance"]?.GetValue<double>()??0))>=1.0);
            // When no reload is needed but the host reports a program environment, only the
            // enabled flag, luminance and gamma are resent.
            if(reloadHdri)await Command(new{cmd="hdri_file",path=recipe["HdriPath"]!.GetValue<string>(),luminance_factor=recipe["HdriLuminance"]!.GetValue<double>(),gamma=recipe["HdriGamma"]!.GetValue<double>()});
            else if(environmentStatus["program_environment"]?.GetValue<bool>()==true)await Command(new{cmd="hdri_environment",enabled=recipe["program_environment"]!.GetValue<bool>(),luminance_factor=recipe["HdriLuminance"]!.GetValue<double>(),gamma=recipe["HdriGamma"]!.GetValue<double>()});
            if(recipe["Transition"]?.GetValue<bool>()==true)await Command(new{cmd="transition",frame=Path.GetFileNameWithoutExtension(frame)});
            // Each material is reparsed into a new node because a JsonNode can belong to only one
            // parent, and the recipe's nodes are still attached there.
            JsonArray? meshSettings=recipe["Materials"] is JsonArray materialMeshes?new(materialMeshes.Select(value=>JsonNode.Parse(value!.ToJsonString())).ToArray()):null;
            if(meshSettings!=null)await Command(new{cmd="apply_materials",materials=recipe["MaterialManifest"]?.GetValue<string>(),backend=recipe["RenderBackend"]?.GetValue<string>()??"luxcore-gpu",meshes=meshSettings,present=recipe["present"]?.GetValue<bool>()==true});
            if(ephemeral)
            {
                // Ephemeral runs export beauty, occlusion and, if requested, background right
                // after the scene update, before any task commands.
                await Save("Beauty.exr","rgba_linear");await Save("Occlusion.exr","ambient_occlusion");
                if(job.Recipe["HdriBackground"]?.GetValue<bool>()==true)await Save("Background.exr","background_linear");
            }
            progress(new(ephemeral?82:25,0,ephemeral?"LuxCore exports and converts passes":"Resuming persistent LuxCore scene",job.Device));
            foreach (var taskKey in new[] { "BeautyTask", "OcclusionTask" })
            {
                var task = await LoadTaskAsync(job.Recipe[taskKey] ?? throw new InvalidDataException(taskKey + " is missing"), working, runtime,job.Device,job);
                var parameters = task["Parameters"]!.AsObject();
                // Without material meshes the tasks map to "beauty" and "review", with them to
                // "beauty_materials" and "review_materials". The occlusion task is sent under the
                // review command.
                string commandKey=meshSettings==null?taskKey=="BeautyTask"?"beauty":"review":taskKey=="BeautyTask"?"beauty_materials":"review_materials";
                // A recipe-level parameter override is used only when there are no mesh settings;
                // otherwise the loaded task's own parameters are sent.
                await Command(new { cmd = commandKey, metadata = task["Metadata"]!.AsObject(), parameters = recipe[taskKey+"Parameters"]!=null&&meshSettings==null?recipe[taskKey+"Parameters"]!.AsObject():parameters,options=task["RenderOptions"]!.AsObject(),render_backend=recipe["RenderBackend"]?.GetValue<string>()??"luxcore-gpu",meshes=meshSettings});
            }
            if(recipe["SetLightSamples"]!=null)await Command(new{cmd="set_light_samples",lights=recipe["SetLightSamples"]});
            // The stopwatch limits how long adaptive refinement may keep extending the beauty
            // render.
            int beauty=job.Samples;var check=new Stopwatch();check.Start();
            while(true)
            {
                await Track(beauty,34,58,"Rendering beauty",TimeSpan.FromMinutes(20),true);
                var evaluation=await Command(new{cmd="evaluate_frame",metadata=job.Recipe["BeautyTask"]!["Metadata"],parameters=job.Recipe["QualityEvaluation"]});
                // Refinement happens only while the evaluation asks for it and less than
                // AdaptiveTimeLimitSeconds (default 30) has passed since beauty tracking began.
                if(evaluation["needs_adaptive_samples"]?.GetValue<bool>()==true && check.Elapsed<TimeSpan.FromSeconds(job.Recipe["AdaptiveTimeLimitSeconds"]?.GetValue<double>()??30))
                {
                    // The extra count is half the suggested amount clamped to 16..64: 200 gives
                    // 64, 20 gives 16, and a missing value gives 32/2=16. The raised total becomes
                    // the next Track target.
                    int extra=Math.Min(64,Math.Max(16,(evaluation["additional_samples"]?.GetValue<int>()??32)/2));await Command(new{cmd="refine_beauty",samples=extra});beauty+=extra;
                }
                else break;
            }
            // Review and occlusion take the 58–76 and 76–86 progress ranges; a layer whose sample
            // count resolves to 0 is skipped.
            if(LayerSamples(job,"ReviewSamples")>0)await Track(LayerSamples(job,"ReviewSamples"),58,76,"Rendering review passes",TimeSpan.FromMinutes(14));
            if(LayerSamples(job,"OcclusionSamples")>0)await Track(LayerSamples(job,"OcclusionSamples"),76,86,"Refreshing occlusion",TimeSpan.FromMinutes(12));
            // Preview.exr is overwritten with the final beauty so it no longer holds an
            // intermediate sample count.
            await Save("Beauty.exr","rgba_linear");await File.WriteAllBytesAsync(Path.Combine(working,"Preview.exr"),await File.ReadAllBytesAsync(Path.Combine(working,"Beauty.exr")),token);
            // With review samples the optional pass is a review beauty; without them it is the
            // shadow pass.
            string optionalPayload=LayerSamples(job,"ReviewSamples")>0?"Review.exr":"Shadow.exr",optionalOutput=LayerSamples(job,"ReviewSamples")>0?"rgba_linear":"shadow_pass";
            await Save(optionalPayload,optionalOutput);
            // The recipe is deep-cloned into a new object so its values can be attached there and
            // read with a case-insensitive key. The hide-pending mask is exported only when
            // PatchShadowMask.exr is also present.
            bool hidePending=File.Exists(Path.Combine(working,"PatchShadowMask.exr"))&&new JsonObject(job.Recipe.Where(property=>property.Value is not null).Select(property=>KeyValuePair.Create(property.Key,property.Value!.DeepClone()))).GetCaseInsensitive<bool>(nameof(RenderSettings.HidePendingPatch));
            if(File.Exists(Path.Combine(working,"PatchShadowInclusion.exr")))await Save("PatchShadowInclusion.exr","ambient_occlusion");
            if(hidePending)await Save("HidePendingMask.exr","ambient_occlusion");
            // The reprojected without-new-paint pass runs only when the recipe asks for it and its
            // task file exists; otherwise the AI beauty pass is saved as is.
            if(recipe["WithoutNewPaintBeauty"]!=null&&File.Exists(Path.Combine(working,"WithoutNewPaintTask.json")))
            {
                // Displacement comes from the explicit recipe flag, else from the
                // without-new-paint material settings, else from the job's parsed settings.
                string hiddenOutput=Path.Combine(working,"Hidden.exr"),withoutOutput=Path.Combine(working,"WithoutNewPaint.exr");RenderSettings? withoutPaintSettings = job.Recipe["WithoutNewPaintMaterialSettings"]?.Deserialize<RenderSettings>();bool withoutDisplacement=(job.Recipe["WithoutNewPaintDisplacement"]?.GetValue<bool>()) ?? (withoutPaintSettings?.Microdisplacement ?? JobContractCodec.ParseSettings(job.Settings).Microdisplacement);
                await Command(new{cmd="recipe_pass",task=job.Recipe["WithoutNewPaintTask"],backend=job.Recipe["WithoutNewPaintBackend"]!.GetValue<string>(),device=job.Device,samples=0,displacement=withoutDisplacement,material_settings=job.Recipe["WithoutNewPaintMaterialSettings"],material_manifest=job.Recipe["WithoutNewPaintMaterials"]});
                var export=await Command(new{cmd="export_frame",path=hiddenOutput,output=job.Recipe["AiBeautyPass"]?.GetValue<string>()??"rgba_linear"});
                // Success, file presence and a non-zero length are all required, since the aligned
                // copy below reads this file.
                if(export["success"]?.GetValue<bool>()!=true||!File.Exists(hiddenOutput)||new FileInfo(hiddenOutput).Length==0)throw new IOException("Without-New-Paint LuxCore pass did not produce its intended image.");
                // The raw export is aligned through the reverse patch and header into
                // WithoutNewPaint.exr as half-float EXR, and the intermediate is deleted
                // afterwards.
                using(var source=Pfm.OpenExrHalf(hiddenOutput))using(var reprojection=ReferenceViewport.AlignRawLike(source,job.Recipe["WithoutNewPaintReversePatch"]!.GetValue<string>(),CyclesOutput.PatchHeader(job.Recipe["WithoutNewPaintHeader"]!.AsObject())))reprojection.WriteExrHalf(withoutOutput);
                File.Delete(hiddenOutput);
            }
            else { string withoutOutput=Path.Combine(working,"WithoutNewPaint.exr");await Save(withoutOutput,job.Recipe["AiBeautyPass"]?.GetValue<string>()??"rgba_linear");}
            // The revert shadow mask uses the pass named in the recipe, defaulting to the shadow
            // pass.
            if(recipe["WithoutNewPaintRevertShadowMask"]is JsonObject revertMask)await Save("WithoutNewPaintRevertShadowMask.exr",revertMask["pass"]?.GetValue<string>()??"shadow_pass");
            // The returned sample count includes every adaptive refinement, so it can exceed
            // job.Samples.
            return new CyclesImage(Path.Combine(working,"Beauty.exr"),beauty);
        }
        finally{if(luxCoreHosts==null)await host.DisposeAsync();}
    }
    /// <summary>
    /// Uses the recipe value, or else ceil(Samples/4) computed in long so that values near
    /// int.MaxValue cannot overflow. Zero disables the layer; anything else is raised to at least
    /// 16, so Samples=30 gives (33)/4=8 and then 16.
    /// </summary>
    internal static int LayerSamples(CyclesJob job,string key)
    {
        int samples=job.Recipe[key]?.GetValue<int>() ?? (int)Math.Min(int.MaxValue,(job.Samples+3L)/4);
        return samples==0?0:Math.Max(16,samples);
    }
    static async Task<JsonObject> SendAsync(int port,JsonObject header,byte[]? payload,CancellationToken token)
    {
        // The linked source adds a two-minute limit to each request; a cancellation caused only by
        // that limit is rethrown as TimeoutException.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using var client=new TcpClient();
        try
        {
        await client.ConnectAsync(System.Net.IPAddress.Loopback,port,timeout.Token);using var stream=client.GetStream();
        // The header is prefixed with its 4-byte little-endian length, and any payload follows it
        // with no length of its own.
        var json=JsonSerializer.SerializeToUtf8Bytes(header);var length=new byte[4];BinaryPrimitives.WriteInt32LittleEndian(length,json.Length);await stream.WriteAsync(length,timeout.Token);await stream.WriteAsync(json,timeout.Token);if(payload!=null)await stream.WriteAsync(payload,timeout.Token);
        // The length buffer is reused for the reply prefix, and replies must be between 1 byte and
        // 1 MiB.
        await stream.ReadExactlyAsync(length,timeout.Token);int size=BinaryPrimitives.ReadInt32LittleEndian(length);if(size<=0||size>1048576)throw new InvalidDataException("Invalid LuxCore reply size.");
        // A reply without "ok": true becomes an IOException, which is what Save's retry filter
        // catches.
        var reply=new byte[size];await stream.ReadExactlyAsync(reply,timeout.Token);var status=JsonNode.Parse(reply)!.AsObject();if(status["ok"]?.GetValue<bool>()!=true)throw new IOException("LuxCore: "+status["error"]);return status;
        }
        catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new TimeoutException("LuxCore control request timed out.");}
    }
    /// <summary>
    /// Transforms a packed mesh buffer in place. Positions, then normals, are stored as three
    /// 32-bit floats each, and UVs and indices follow untouched but count toward the length check.
    /// </summary>
    static void TransformMesh(JsonObject header,byte[] data,JsonObject pose)
    {
        // The matrix is 16 finite values in row-vector layout: translation sits in elements 12–14
        // and the last column must be 0,0,0,1.
        var m=pose["Matrix"]!.AsArray().Select(v=>v!.GetValue<double>()).ToArray();if(m.Length!=16||m.Any(v=>!double.IsFinite(v))||m[3]!=0||m[7]!=0||m[11]!=0||m[15]!=1)throw new InvalidDataException("Invalid LuxCore object matrix.");
        int positionBytes=header["Vertices"]!["ByteLength"]!.GetValue<int>(),normalBytes=header["Normals"]!["ByteLength"]!.GetValue<int>();long expected=(long)positionBytes+normalBytes+header["UVs"]!["ByteLength"]!.GetValue<int>()+header["Indices"]!["ByteLength"]!.GetValue<int>();
        // Position and normal sizes must be whole 12-byte triples, and the four section sizes must
        // add up to exactly the buffer length.
        if(positionBytes<0||normalBytes<0||positionBytes%12!=0||normalBytes%12!=0||expected!=data.Length)throw new InvalidDataException("Invalid LuxCore mesh payload.");
        Matrix4x4 forward=new((float)m[0],(float)m[1],(float)m[2],0,(float)m[4],(float)m[5],(float)m[6],0,(float)m[8],(float)m[9],(float)m[10],0,0,0,0,1);
        // Normals use the inverse transpose of the 3×3 part so they stay perpendicular under
        // non-uniform scale; a singular pose is rejected.
        if(!Matrix4x4.Invert(forward,out Matrix4x4 inverse))throw new InvalidDataException("Singular LuxCore object pose.");Matrix4x4 inverseTranspose=Matrix4x4.Transpose(inverse);
        for(int offset=0;offset<positionBytes+normalBytes;offset+=12)
        {
            double x=BitConverter.ToSingle(data,offset),y=BitConverter.ToSingle(data,offset+4),z=BitConverter.ToSingle(data,offset+8);
            // Positions are computed in double with the translation added, while normals ignore
            // translation.
            Vector3 result=offset<positionBytes?new((float)(x*m[0]+y*m[4]+z*m[8]+m[12]),(float)(x*m[1]+y*m[5]+z*m[9]+m[13]),(float)(x*m[2]+y*m[6]+z*m[10]+m[14])):Vector3.TransformNormal(new((float)x,(float)y,(float)z),inverseTranspose);
            // Zero-length normals are left as zero, since normalizing them would produce NaN.
            if(offset>=positionBytes&&result.LengthSquared()>0)result=Vector3.Normalize(result);
            BitConverter.TryWriteBytes(data.AsSpan(offset,4),result.X);BitConverter.TryWriteBytes(data.AsSpan(offset+4,4),result.Y);BitConverter.TryWriteBytes(data.AsSpan(offset+8,4),result.Z);
        }
    }
}
