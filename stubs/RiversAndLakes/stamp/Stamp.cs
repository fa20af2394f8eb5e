// Build step of the RiversAndLakes stand-in: writes the given module version id into the built
// assembly, as the mod's released build carries it.
using System;
using Mono.Cecil;

var target = Guid.Parse(args[1]);
using (var module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true })) {
	if (module.Mvid == target) return;
	module.Mvid = target;
	module.Write();
}
