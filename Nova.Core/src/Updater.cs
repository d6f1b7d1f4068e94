/*
 * Checks a game folder against a signed release manifest and works out, file by file, what must be
 * downloaded. Load fetches the manifest with a 45-second limit and a size cap, passes it to
 * Format.Verify with the public key, and switches to the fallback origin if the main one fails.
 * Plan decides for each manifest file whether its current copy can be reused, patched by a delta,
 * rebuilt from packed parts or MPQ members, or fully downloaded, and records bytes to fetch and
 * bytes already present. CheckTransfer sums those figures, and InstallMpq builds a changed MPQ in
 * a staging file before moving it over the original.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

#pragma warning disable CA1031

namespace Nova.Core;

public sealed partial class Updater:IDisposable
{
	private sealed class TransferProgress(Action<Status> report):IProgress<Status>
	{
		public void Report(Status status)=>report(status);
	}
	/// <summary>
	/// Keeps ClientDone from going backwards: each value is clamped to 0..total and the highest so
	/// far is reported. With total 100, reports of 40, 30 and 150 come out as 40, 40 and 100.
	/// FilesChecked is set by the caller between reports.
	/// </summary>
	private sealed class InstallationProgress(IProgress<Status>? target,long total):IProgress<Status>
	{
		private long highest;
		public int FilesChecked{get;set;}
		public int FilesTotal{get;init;}
		public void Report(Status status)
		{
			highest=Math.Max(highest,Math.Clamp(status.ClientDone,0,total));
			target?.Report(status with{ClientDone=highest,ClientTotal=total,FilesChecked=FilesChecked,FilesTotal=FilesTotal});
		}
	}
	/// <summary>
	/// Maps one transfer's Done/Total onto this file's slice of the overall count. With completed
	/// 500 and size 200, a report of 50 of 100 gives 500+100=600. The cap of size-1 keeps the file
	/// short of complete. A report with Total 0 keeps the earlier highest and shows the Verifying
	/// phase.
	/// </summary>
	private sealed class ClientProgress(IProgress<Status>? target,long completed,long size,long total):IProgress<Status>
	{
		private long highest;
		public void Report(Status status)
		{
			if(status.Total>0)
			{
				var done=(long)(size*Math.Clamp((double)status.Done/status.Total,0,1));
				highest=Math.Max(highest,Math.Min(done,Math.Max(0,size-1)));
			}
			target?.Report(status with{ClientDone=completed+highest,ClientTotal=total,Phase=status.Total>0?UpdatePhase.Downloading:UpdatePhase.Verifying});
		}
	}
	private readonly HttpClient http;
	private Uri baseUri;
	private readonly Uri? fallbackUri;
	private readonly string key,xdelta;
	private readonly IProgress<Status>? progress;
	private readonly string manifestPath;
	private readonly PauseGate? pause;
	private readonly bool requireMpqMembers;
	public string GameExecutable{get;private set;}="Wow.exe";
	public ClientCheckCache? VerifiedCache{get;private set;}
	public Updater(string url,string publicKey,string xdeltaPath,IProgress<Status>? progress=null,string manifestPath="release.json",string? fallbackUrl=null,PauseGate? pause=null,bool requireMpqMembers=false)
	{baseUri=ValidateUrl(url);fallbackUri=fallbackUrl is not null?ValidateUrl(fallbackUrl):null;
		// Redirects and decompression are off and the client never times out; LoadFrom adds its
		// own 45-second limit through a linked token.
		http=new(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None});http.Timeout=Timeout.InfiniteTimeSpan;
		if(manifestPath is not "release.json" and not "updates/release.json") throw new ArgumentException("Неверный путь описания версии.");
		key=publicKey;xdelta=xdeltaPath;this.progress=progress;this.manifestPath=manifestPath;this.pause=pause;this.requireMpqMembers=requireMpqMembers;}
	/// <summary>
	/// The trailing slash makes new Uri(origin,manifestPath) append to the folder; without it the
	/// last path segment would be replaced.
	/// </summary>
	private static Uri ValidateUrl(string url){var uri=new Uri(url.EndsWith('/')?url:url+"/");
		// Plain http is accepted only for loopback hosts.
		if(uri.Scheme!="https" && !(uri.Scheme=="http" && uri.IsLoopback))throw new ArgumentException("Для обновлений нужен HTTPS.");
		if(uri.Query!=""||uri.Fragment!=""||uri.UserInfo!="")throw new ArgumentException("URL должен указывать на папку без реквизитов.");return uri;}
	/// <summary>
	/// Throws on the first running process named Wow or Nova; each Process object is disposed as it
	/// is visited.
	/// </summary>
	public static void EnsureGameStopped()
	{foreach(var process in Process.GetProcessesByName("Wow").Concat(Process.GetProcessesByName("Nova")))using(process)if(!process.HasExited)throw new IOException("Закройте WoW перед проверкой и обновлением.");}
	public Task<Manifest> ReadRelease(CancellationToken ct)=>Load(ct);
	private async Task<List<DownloadPlan>> Plan(string root,Manifest release,ClientCheckCache? cache,CancellationToken ct,bool estimate=false)
	{
		// The work folder .nova under the root holds .part, .ready, index and staging files.
		root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));var work=SafePath.Resolve(root,".nova",internalPath:true);
		var canApplyDelta=File.Exists(xdelta);var plans=new List<DownloadPlan>();
		foreach(var file in release.Files)
		{
			ct.ThrowIfCancellationRequested();if(pause is not null)await pause.Wait(ct);
			var path=SafePath.Resolve(root,file.Path);var info=new FileInfo(path);string?hash=null;
			if(info.Exists)
			{
				// The cached hash is reused only for the same root (case-insensitive) with
				// unchanged size, write time and creation time. MPQs with members also need
				// verified contents, and an unverified entry must already match the release hash
				// and have no packed index unless estimating.
				if(cache!=null && string.Equals(cache.Root,root,StringComparison.OrdinalIgnoreCase)&& cache.Files.TryGetValue(file.Path,out var checkedFile) && checkedFile!=null && (file.Members==null || checkedFile.MpqContentsVerified) && (checkedFile.Verified || checkedFile.Sha256==file.Full.Sha256 && (file.PackedIndex==null || estimate)) && checkedFile.Size==info.Length && checkedFile.Written==info.LastWriteTimeUtc.Ticks && checkedFile.Created==info.CreationTimeUtc.Ticks)hash=checkedFile.Sha256;
				else if(estimate && (!canApplyDelta || file.Deltas.Count==0) && file.Members==null && info.Length==file.Full.Size && (cache==null || !cache.Files.ContainsKey(file.Path)))hash=file.Full.Sha256;
				else if((canApplyDelta && file.Deltas.Count>0) || (!estimate && file.Members==null && info.Length==file.Full.Size) || (file.Members!=null && info.Length==file.Full.Size))hash=await Format.Hash(path,ct,pause);
			}
			// Takes the smallest patch that starts from the current hash and is smaller than the
			// full file.
			var delta=hash!=file.Full.Sha256 && canApplyDelta ? file.Deltas.Where(d=>d.FromSha256==hash && d.Patch.Size<file.Full.Size).MinBy(d=>d.Patch.Size) : null;
			if(hash!=file.Full.Sha256 && delta==null && file.PackedIndex is{} indexBlob)
			{
				var parts=await LoadPackedIndex(work,indexBlob,file.Full.Size,ct);var candidates=parts.Select(part=>part.Content.Sha256).ToHashSet(StringComparer.Ordinal);var local=new Dictionary<string,MpqPackedRange>(StringComparer.Ordinal);
				if(info.Exists)
				{
					await using var source=File.OpenRead(path);var buffer=new byte[1<<20];
					List<MpqPackedRange> ranges;
					try{ranges=MpqPackedIndex.ReadRanges(source);}
					catch(Exception exception) when(exception is InvalidDataException or EndOfStreamException){ranges=parts.Where(part=>part.Offset<=source.Length-part.Content.Size && part.Content.Size<=int.MaxValue).Select(part=>new MpqPackedRange(part.Offset,(int)part.Content.Size)).ToList();}
					foreach(var range in ranges)
					{
						// Each range is hashed; a content hash is marked local only the first time
						// it is found, and the range it came from is kept for copying.
						var found=await MpqPackedIndex.CopyRange(source,range,null,buffer,ct,pause);if(candidates.Remove(found))local[found]=range;
					}
				}
				// Size sums the distinct missing parts; Resumed sums the bytes of their .part
				// files.
				var missing=parts.Select(part=>part.Content).DistinctBy(blob=>blob.Sha256).Where(blob=>!local.ContainsKey(blob.Sha256)).ToList();
				plans.Add(new(file,hash,null,missing.Sum(blob=>blob.Size),missing.Sum(blob=>PartialSize(work,blob)),Packed:new(parts,local)));continue;
			}
			if(hash!=file.Full.Sha256 && delta==null && file.Members!=null)
			{
				var expected=file.Members;
				// Members without an original name cannot be added back by name, so the plan is
				// marked unavailable with no bytes to fetch.
				if(expected.Any(member=>MpqArchive.IsUnnamed(member.Path)))
				{
					plans.Add(new(file,hash,null,0,0,Unavailable:"В MPQ есть запись без исходного имени. Пофайловое обновление недоступно: "+file.Path));continue;
				}
				var missing=expected;
				// With no file on disk every expected member is missing.
				if(info.Exists)using(var archive=MpqArchive.Open(path)){missing=await archive.FindChanges(expected,ct,pause);}
				var blobs=missing.Select(member=>member.Content).DistinctBy(blob=>blob.Sha256).ToList();
				var loaded=blobs.Sum(blob=>PartialSize(work,blob));plans.Add(new(file,hash,null,blobs.Sum(blob=>blob.Size),loaded,Members:missing));continue;
			}
			if(hash!=file.Full.Sha256 && delta==null && requireMpqMembers && file.Path.EndsWith(".mpq",StringComparison.OrdinalIgnoreCase)){plans.Add(new(file,hash,null,0,0,Unavailable:"Для пофайлового обновления нужен манифест со списком записей MPQ: "+file.Path));continue;}
			long size=0,resumed=0;if(hash!=file.Full.Sha256){
				var ready=SafePath.Resolve(work,file.Full.Sha256+".ready");var readyInfo=new FileInfo(ready);
				// A .ready file of the right size skips the download. Its hash is checked only
				// outside estimate mode.
				var missing=!readyInfo.Exists || readyInfo.Length!=file.Full.Size || !estimate && await Format.Hash(ready,ct,pause)!=file.Full.Sha256;
				if(missing){var smallest=delta?.Patch??file.Full;size=smallest.Size;resumed=PartialSize(work,smallest);}
			}
			// Size stays 0 when the file already matches.
			plans.Add(new(file,hash,delta,size,resumed));
	}return plans;}
	/// <summary>
	/// A cached index named by its hash is used if size and hash match. Otherwise it is downloaded
	/// to a unique temp name, parsed, then moved into place; a failed move is ignored when another
	/// copy already exists there.
	/// </summary>
	private async Task<List<MpqPackedPart>> LoadPackedIndex(string work,Blob index,long archiveSize,CancellationToken ct)
	{
		var path=SafePath.Resolve(work,index.Sha256+".mpq-index");var exists=File.Exists(path) && new FileInfo(path).Length==index.Size && await Format.Hash(path,ct,pause)==index.Sha256;
		if(exists)return await MpqPackedIndex.Read(path,archiveSize,ct);
		var temp=SafePath.Resolve(work,"mpq-index-"+Guid.NewGuid().ToString("N"));
		try
		{
			await new Downloader(http,baseUri,pause:pause).Fetch(index,temp,ct);
			var parts=await MpqPackedIndex.Read(temp,archiveSize,ct);
			try{File.Move(temp,path,true);}catch(IOException) when(File.Exists(path)){}
			return parts;
		}finally{File.Delete(temp);}
	}
	/// <summary>
	/// A .part file longer than the blob counts as nothing resumed.
	/// </summary>
	private static long PartialSize(string work,Blob blob){var part=new FileInfo(SafePath.Resolve(work,blob.Sha256+".part"));return part.Exists && part.Length<=blob.Size ? part.Length : 0;}
	/// <summary>
	/// Runs Plan in estimate mode and returns resumed bytes and total bytes to fetch.
	/// </summary>
	public async Task<(long Done,long Total)> CheckTransfer(string root,Manifest release,ClientCheckCache? cache,CancellationToken ct)
	{var plans=await Plan(root,release,cache,ct,true);return(plans.Sum(p=>p.Resumed),plans.Sum(p=>p.Size));}
	private async Task<Manifest> LoadFrom(Uri origin,CancellationToken ct)
	{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(45));
		// The size cap is checked before each chunk is written, so the buffer never exceeds
		// Format.MaxManifestBytes.
		using var response=await http.GetAsync(new Uri(origin,manifestPath),HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);using var buffer=new MemoryStream();var chunk=new byte[65536];int n;
		while((n=await stream.ReadAsync(chunk,timeout.Token))!=0){if(buffer.Length+n>Format.MaxManifestBytes)throw new IOException("Манифест слишком большой.");buffer.Write(chunk,0,n);}
		return Format.Verify(buffer.ToArray(),key);
	}
	/// <summary>
	/// The release from the update origin; when that fails, from the fallback origin, which then
	/// serves the objects too. A cancellation by the caller is not retried.
	/// </summary>
	private async Task<Manifest> Load(CancellationToken ct)
	{
		// A 45-second timeout surfaces as OperationCanceledException with the caller's token still
		// live, so it also falls back.
		try{return await LoadFrom(baseUri,ct);}
		catch(Exception exception) when(fallbackUri is not null && !ct.IsCancellationRequested && exception is HttpRequestException or IOException or OperationCanceledException or InvalidDataException or JsonException or FormatException or System.Security.Cryptography.CryptographicException)
		{var release=await LoadFrom(fallbackUri,ct);baseUri=fallbackUri;return release;}
	}
	/// <summary>
	/// Copies the existing archive to a stage file, adds each missing member from its .part file,
	/// and reopens the result to confirm every expected member. Only then does it check the game is
	/// stopped and move the stage over the target.
	/// </summary>
	private async Task InstallMpq(string root,string work,string target,bool exists,List<MpqMember> expected,List<MpqMember> missing,CancellationToken ct)
	{
		var stage=SafePath.Resolve(work,"mpq-stage-"+Guid.NewGuid().ToString("N"));
		try
		{
			if(exists)await using(var from=new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read,1<<20,true))await using(var to=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None,1<<20,true))await from.CopyToAsync(to,1<<20,ct);
			// Total content of 3 GiB or more selects the large archive format. Entry count is
			// expected members plus 2, with overflow checked.
			var large=expected.Sum(member=>member.Content.Size)>=3L<<30;
			using(var archive=exists?MpqArchive.Open(stage,writable:true):MpqArchive.Create(stage,checked((uint)expected.Count+2),large,withListfile:true))
			{if(exists)archive.Reserve((uint)missing.Count);foreach(var member in missing){ct.ThrowIfCancellationRequested();if(pause is not null)await pause.Wait(ct);archive.Add(member.Path,member.Locale,SafePath.Resolve(work,member.Content.Sha256+".part",internalPath:false),true);}}
			using(var archive=MpqArchive.Open(stage))if((await archive.FindChanges(expected,ct,pause)).Count!=0)throw new IOException("Собранный MPQ не содержит все файлы: "+target);
			if(pause is not null)await pause.Wait(ct);ct.ThrowIfCancellationRequested();
			EnsureGameStopped();
			SafePath.Resolve(root,Path.GetRelativePath(root,target).Replace('\\','/'));
			// The stage is flushed to disk before the move. The target is overwritten only when it
			// existed before.
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);using(var final=new FileStream(stage,FileMode.Open,FileAccess.ReadWrite,FileShare.None))final.Flush(true);File.Move(stage,target,exists);
		}finally
		{
			// After a successful move the stage path no longer exists, and File.Delete does not
			// throw for a missing file.
			File.Delete(stage);
		}
	}
	/// <summary>
	/// Walks depth-first and lazily: each directory and each file goes through SafePath.RejectLinks
	/// before it is listed or returned.
	/// </summary>
	public static IEnumerable<string> EnumerateFiles(string directory)
	{
		SafePath.RejectLinks(directory);
		foreach(var file in Directory.EnumerateFiles(directory)){SafePath.RejectLinks(file);yield return file;}
		foreach(var child in Directory.EnumerateDirectories(directory))foreach(var file in EnumerateFiles(child))yield return file;
	}
	private static void EnsureSpace(string root,long required)
	{
		var drive=new DriveInfo(Path.GetPathRoot(root)!);
		// The shortfall is shown in GiB; 1610612736 bytes prints as 1.50.
		if(drive.AvailableFreeSpace<required)throw new IOException($"Недостаточно места: требуется ещё {required/1024.0/1024/1024:F2} ГБ.");
	}
	public void Dispose()=>http.Dispose();
	/// <summary>
	/// Hash is null when the file is absent or was not hashed. Size is bytes still to fetch and
	/// Resumed is bytes already in .part files. Members, Unavailable or Packed is set when the file
	/// takes that route.
	/// </summary>
	private sealed record DownloadPlan(GameFile File,string Hash,Delta? Delta,long Size,long Resumed,List<MpqMember>? Members=null,string? Unavailable=null,PackedUpdate? Packed=null);
	private sealed record PackedUpdate(List<MpqPackedPart> Parts,Dictionary<string,MpqPackedRange>Local);
}
#pragma warning restore CA1031
