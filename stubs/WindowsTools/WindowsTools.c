/*
 * Stand-in for the Win32 platform tools DLL (the device side), built as Win32/WindowsTools.dll.
 * GetConsoleSupport(Module) hands out a native object whose first field points at a table of
 * functions, each taking the object first, in the order of FConsoleSupport in Interfaces.cs.
 * Strings cross as char*. The targets are the sub-folders of the folder "Targets" beside this
 * DLL; a target's file lives at the destination path under that target's folder.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct FTarget
{
	char Name[NAME_MAX + 1];
	char Folder[PATH_MAX];
} FTarget;

typedef struct FConsoleSupport
{
	const void **Functions;
	void *Module;
	char TargetsFolder[PATH_MAX];
	FTarget **Targets;
	int NumTargets;
} FConsoleSupport;

/* A Windows path with '\' turned into '/', under Folder when that is not null. */
static void ToLocalPath(char *Out, const char *Folder, const char *Path)
{
	char *Char;

	if (Folder != NULL)
	{
		snprintf(Out, PATH_MAX, "%s/%s", Folder, Path);
	}
	else
	{
		snprintf(Out, PATH_MAX, "%s", Path);
	}
	for (Char = Out; *Char; Char++)
	{
		if (*Char == '\\')
		{
			*Char = '/';
		}
	}
}

static void *GetModule(FConsoleSupport *Support)
{
	return Support->Module;
}

static void Destroy(FConsoleSupport *Support)
{
	int Index;

	for (Index = 0; Index < Support->NumTargets; Index++)
	{
		free(Support->Targets[Index]);
	}
	free(Support->Targets);
	free(Support);
}

static int IsFolder(const struct dirent *Entry)
{
	return Entry->d_name[0] != '.' && Entry->d_type == DT_DIR;
}

/* Adds the folders not listed yet; a listed target keeps its handle until Destroy. */
static int EnumerateTargets(FConsoleSupport *Support, FTarget **OutTargets, int MaxTargets)
{
	struct dirent **Entries;
	int NumEntries = scandir(Support->TargetsFolder, &Entries, IsFolder, alphasort);
	int Index;
	int Known;

	for (Index = 0; Index < NumEntries; Index++)
	{
		for (Known = 0; Known < Support->NumTargets; Known++)
		{
			if (strcmp(Support->Targets[Known]->Name, Entries[Index]->d_name) == 0)
			{
				break;
			}
		}
		if (Known == Support->NumTargets)
		{
			FTarget *Target = calloc(1, sizeof(FTarget));
			snprintf(Target->Name, sizeof(Target->Name), "%s", Entries[Index]->d_name);
			snprintf(Target->Folder, sizeof(Target->Folder), "%s/%s", Support->TargetsFolder, Target->Name);
			Support->Targets = realloc(Support->Targets, (Support->NumTargets + 1) * sizeof(FTarget *));
			Support->Targets[Support->NumTargets++] = Target;
		}
		free(Entries[Index]);
	}
	if (NumEntries >= 0)
	{
		free(Entries);
	}
	for (Index = 0; Index < Support->NumTargets && Index < MaxTargets; Index++)
	{
		OutTargets[Index] = Support->Targets[Index];
	}
	return Support->NumTargets;
}

static const char *GetTargetName(FConsoleSupport *Support, FTarget *Target)
{
	return Target->Name;
}

/* Answers as a copy to a folder does: copy when the destination is missing, of another size or older. */
static int NeedsToCopyFile(FConsoleSupport *Support, FTarget *Target, const char *SourceFilename, const char *DestFilename, int bReverse)
{
	char Local[PATH_MAX];
	char Remote[PATH_MAX];
	struct stat Source;
	struct stat Dest;

	ToLocalPath(Local, NULL, SourceFilename);
	ToLocalPath(Remote, Target->Folder, DestFilename);
	if (stat(bReverse ? Remote : Local, &Source) != 0)
	{
		return 0;
	}
	if (stat(bReverse ? Local : Remote, &Dest) != 0)
	{
		return 1;
	}
	return Dest.st_size != Source.st_size || Dest.st_mtim.tv_sec < Source.st_mtim.tv_sec
		|| (Dest.st_mtim.tv_sec == Source.st_mtim.tv_sec && Dest.st_mtim.tv_nsec < Source.st_mtim.tv_nsec);
}

static int CopyFile(FConsoleSupport *Support, FTarget *Target, const char *SourceFilename, const char *DestFilename)
{
	char Local[PATH_MAX];
	char Remote[PATH_MAX];
	char Buffer[65536];
	char *Char;
	FILE *In;
	FILE *Out;
	size_t NumRead;
	int bOK = 1;

	ToLocalPath(Local, NULL, SourceFilename);
	ToLocalPath(Remote, Target->Folder, DestFilename);
	for (Char = Remote + strlen(Target->Folder) + 1; (Char = strchr(Char, '/')) != NULL; Char++)
	{
		*Char = '\0';
		mkdir(Remote, 0777);
		*Char = '/';
	}
	In = fopen(Local, "rb");
	if (In == NULL)
	{
		return 0;
	}
	Out = fopen(Remote, "wb");
	if (Out == NULL)
	{
		fclose(In);
		return 0;
	}
	while ((NumRead = fread(Buffer, 1, sizeof(Buffer), In)) > 0)
	{
		bOK &= fwrite(Buffer, 1, NumRead, Out) == NumRead;
	}
	fclose(In);
	return (fclose(Out) == 0) && bOK;
}

static const void *Functions[] =
{
	GetModule,
	Destroy,
	EnumerateTargets,
	GetTargetName,
	NeedsToCopyFile,
	CopyFile,
};

FConsoleSupport *GetConsoleSupport(void *Module)
{
	FConsoleSupport *Support = calloc(1, sizeof(FConsoleSupport));
	char DllPath[PATH_MAX];
	Dl_info Info;

	dladdr((void *)GetConsoleSupport, &Info);
	if (realpath(Info.dli_fname, DllPath) == NULL)
	{
		snprintf(DllPath, sizeof(DllPath), "%s", Info.dli_fname);
	}
	snprintf(Support->TargetsFolder, sizeof(Support->TargetsFolder), "%s/Targets", dirname(DllPath));
	Support->Functions = Functions;
	Support->Module = Module;
	return Support;
}
