using System.Diagnostics;

namespace Nova.Core;

public sealed partial class Updater
{
	/// <summary>
	/// Brings the client in root to the release: everything is downloaded and checked in .nova
	/// first, so a cancellation leaves the client's files as they were and the work files to be
	/// resumed; then the changed files are installed.
	/// </summary>
	public async Task Update(string root,CancellationToken ct,ClientCheckCache? cache)
	{
		EnsureGameStopped();
		var release=await Load(ct);
		GameExecutable=release.GameExecutable;
		root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		var work=SafePath.Resolve(root,".nova",internalPath:true);
		Directory.CreateDirectory(work);
		var total=release.Files.Sum(file=>file.Full.Size);
		var client=new InstallationProgress(progress,total){FilesTotal=release.Files.Count};
		client.Report(new("Проверка файлов игры",Phase:UpdatePhase.Verifying));
		var plans=await Plan(root,release,cache,ct);
		// An archive that can't be updated stops the update before anything is changed.
		if(plans.Find(plan=>plan.Unavailable is not null) is {} unavailable)throw new IOException(unavailable.Unavailable);
		// An archive whose members are all in place needs nothing, whatever its hash.
		var changes=plans.Where(plan=>plan.Hash!=plan.File.Full.Sha256 && plan.Members is not {Count:0}).ToList();
		client.FilesChecked=release.Files.Count;
		EnsureSpace(root,changes.Sum(plan=>plan.Size-plan.Resumed));

		long transferTotal=changes.Sum(plan=>plan.Size),transferred=changes.Sum(plan=>plan.Resumed),completed=0;
		client.Report(new("Загрузка клиента",Phase:UpdatePhase.Downloading,TransferDone:transferred,TransferTotal:transferTotal));
		async Task Fetch(Blob blob,ClientProgress file,Blob? container=null,long offset=0)
		{
			if(pause is not null)await pause.Wait(ct);
			var resumed=PartialSize(work,blob);
			var report=new TransferProgress(status=>file.Report(status.Total>0?status with{TransferDone=transferred+Math.Max(0,status.Done-resumed),TransferTotal=transferTotal}:status));
			await new Downloader(http,baseUri,report,pause).Fetch(blob,SafePath.Resolve(work,blob.Sha256+".part"),ct,container,offset);
			transferred+=blob.Size-resumed;
		}
		foreach(var plan in changes)
		{
			var file=plan.File;
			var fileProgress=new ClientProgress(client,completed,file.Full.Size,total);
			var ready=SafePath.Resolve(work,file.Full.Sha256+".ready");
			if(plan.Members is {} missing)
			{
				foreach(var blob in missing.Select(member=>member.Content).DistinctBy(blob=>blob.Sha256))await Fetch(blob,fileProgress);
			}
			else if(plan.Packed is {} packed)
			{
				foreach(var part in packed.Parts.Where(part=>!packed.Local.ContainsKey(part.Content.Sha256)).DistinctBy(part=>part.Content.Sha256))
					await Fetch(part.Content,fileProgress,file.Full,part.Offset);
				await Assemble(SafePath.Resolve(root,file.Path),work,file,packed,ready,ct);
			}
			// Plan counts nothing to download for a finished ready file.
			else if(plan.Size>0 || !File.Exists(ready))
			{
				var blob=plan.Delta?.Patch??file.Full;
				await Fetch(blob,fileProgress);
				if(plan.Delta is null)File.Move(SafePath.Resolve(work,blob.Sha256+".part"),ready,true);
				else await ApplyPatch(SafePath.Resolve(root,file.Path),SafePath.Resolve(work,blob.Sha256+".part"),work,file,ready,ct);
			}
			completed+=file.Full.Size;
			client.Report(new("Загрузка клиента",ClientDone:completed,Phase:UpdatePhase.Downloading,TransferDone:transferred,TransferTotal:transferTotal));
		}

		if(pause is not null)await pause.Wait(ct);
		ct.ThrowIfCancellationRequested();
		// The game is checked again right before the client's files change.
		EnsureGameStopped();
		client.Report(new("Установка клиента",ClientDone:total,Phase:UpdatePhase.Installing));
		// A ready file that several paths share is moved into the last of them and copied to the others.
		var uses=changes.Where(plan=>plan.Members is null).GroupBy(plan=>plan.File.Full.Sha256).ToDictionary(group=>group.Key,group=>group.Count());
		foreach(var plan in changes)
		{
			if(pause is not null)await pause.Wait(ct);
			ct.ThrowIfCancellationRequested();
			var target=SafePath.Resolve(root,plan.File.Path);
			if(plan.Members is {} missing){await InstallMpq(root,work,target,File.Exists(target),plan.File.Members!,missing,ct);continue;}
			var ready=SafePath.Resolve(work,plan.File.Full.Sha256+".ready");
			var staged=--uses[plan.File.Full.Sha256]>0?SafePath.Resolve(work,"install-"+Guid.NewGuid().ToString("N")):ready;
			if(staged!=ready)File.Copy(ready,staged);
			// The flush puts the data on disk before the move makes it live.
			using(var final=new FileStream(staged,FileMode.Open,FileAccess.ReadWrite,FileShare.None))final.Flush(true);
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			File.Move(staged,target,true);
		}
		if(release.CleanUnknownMpq && Directory.Exists(SafePath.Resolve(root,"Data")))
		{
			var listed=release.Files.Select(file=>file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
			foreach(var path in EnumerateFiles(SafePath.Resolve(root,"Data")).ToList())
				if(path.EndsWith(".mpq",StringComparison.OrdinalIgnoreCase) && !listed.Contains(Path.GetRelativePath(root,path).Replace('\\','/')))File.Delete(path);
		}

		// Every release file as it now stands, so the next quick check passes without reading them.
		var verified=new ClientCheckCache{Root=root};
		foreach(var file in release.Files)
		{
			var info=new FileInfo(SafePath.Resolve(root,file.Path));
			verified.Files[file.Path]=new CheckedFile(file.Full.Sha256,info.Length,info.LastWriteTimeUtc.Ticks,info.CreationTimeUtc.Ticks,Verified:true,MpqContentsVerified:file.Members is not null);
		}
		VerifiedCache=verified;
		var revision=SafePath.Resolve(work,"revision.txt");
		foreach(var leftover in Directory.EnumerateFiles(work).Where(path=>path!=revision).ToList())File.Delete(leftover);
		await File.WriteAllTextAsync(revision+".tmp",release.Revision.ToString(),CancellationToken.None);
		File.Move(revision+".tmp",revision,true);
		client.Report(new("Клиент обновлён",ClientDone:total,Phase:UpdatePhase.Done,TransferDone:transferTotal,TransferTotal:transferTotal));
	}

	/// <summary>
	/// Builds the new archive from the ranges that the local copy already holds and the parts
	/// downloaded to .nova; it must hash to the release.
	/// </summary>
	private async Task Assemble(string path,string work,GameFile file,PackedUpdate packed,string ready,CancellationToken ct)
	{
		var temp=SafePath.Resolve(work,"mpq-build-"+Guid.NewGuid().ToString("N"));
		try
		{
			var buffer=new byte[1<<20];
			await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,1<<20,true))
			await using(var local=packed.Local.Count>0?File.OpenRead(path):null)
				foreach(var part in packed.Parts)
				{
					if(packed.Local.TryGetValue(part.Content.Sha256,out var range)){await MpqPackedIndex.CopyRange(local!,range,output,buffer,ct,pause);continue;}
					await using var piece=File.OpenRead(SafePath.Resolve(work,part.Content.Sha256+".part"));
					await MpqPackedIndex.CopyRange(piece,new MpqPackedRange(0,checked((int)part.Content.Size)),output,buffer,ct,pause);
				}
			if(await Format.Hash(temp,ct,pause)!=file.Full.Sha256)throw new IOException("Собранный MPQ не совпадает с релизом: "+file.Path);
			File.Move(temp,ready,true);
		}finally{File.Delete(temp);}
	}

	/// <summary>
	/// Applies a patch with the xdelta tool given to the constructor; the result must hash to the release.
	/// </summary>
	private async Task ApplyPatch(string source,string patch,string work,GameFile file,string ready,CancellationToken ct)
	{
		var temp=SafePath.Resolve(work,"patched-"+Guid.NewGuid().ToString("N"));
		try
		{
			using(var tool=Process.Start(new ProcessStartInfo(xdelta){ArgumentList={"-d","-s",source,patch,temp},UseShellExecute=false,CreateNoWindow=true})??throw new IOException("Не удалось запустить xdelta."))
			{
				try{await tool.WaitForExitAsync(ct);}
				finally{if(!tool.HasExited)tool.Kill();}
				if(tool.ExitCode!=0)throw new IOException("Не удалось применить патч: "+file.Path);
			}
			if(await Format.Hash(temp,ct,pause)!=file.Full.Sha256)throw new IOException("Патч дал другой файл: "+file.Path);
			File.Move(temp,ready,true);
		}finally{File.Delete(temp);}
	}
}
