// Stand-in for Mirror's weaver: fills [Command] senders, keeps [TargetRpc]s on their target, routes [SyncVar] writes to hooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Weaver
{
    const string Marker = "<MirrorStandInWoven>";

    // args: the assembly to weave in place, a file listing its reference paths (one a line).
    static int Main(string[] args)
    {
        string path = args[0];
        var resolver = new DefaultAssemblyResolver();
        foreach (var dir in File.ReadAllLines(args[1]).Select(Path.GetDirectoryName).Distinct()) resolver.AddSearchDirectory(dir);
        bool symbols = File.Exists(Path.ChangeExtension(path, ".pdb"));
        using var assembly = AssemblyDefinition.ReadAssembly(path,
            new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver });
        var module = assembly.MainModule;
        if (module.GetType(Marker) != null) return 0;
        var mirrorRef = module.AssemblyReferences.FirstOrDefault(a => a.Name == "Mirror");
        if (mirrorRef != null)
        {
            var mirror = resolver.Resolve(mirrorRef).MainModule;
            MethodReference Import(string type, string name) => module.ImportReference(mirror.GetType(type).Methods.Single(m => m.Name == name));
            var types = module.GetTypes().ToList();
            int hooks = WeaveSyncVars(module, types, Import("Mirror.NetworkBehaviour", "SyncVarEqual"));
            int calls = WeaveCalls(types, Import("Mirror.NetworkServer", "CommandSender"), Import("Mirror.NetworkServer", "TargetIsHere"));
            Console.WriteLine($"Mirror stand-in weaver: {Path.GetFileName(path)}: {hooks} SyncVar setters, {calls} commands/target rpcs");
        }
        module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
        assembly.Write(new WriterParameters { WriteSymbols = symbols });
        return 0;
    }

    static CustomAttribute Attribute(ICustomAttributeProvider p, string name)
        => p.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == name);

    // Each [SyncVar] field gets a setter: compare, store, call the hook with (old, new); every stfld outside the
    // declaring type's constructors goes through it.
    static int WeaveSyncVars(ModuleDefinition module, List<TypeDefinition> types, MethodReference equal)
    {
        var setters = new Dictionary<FieldDefinition, MethodDefinition>();
        foreach (var type in types)
            foreach (var field in type.Fields.ToList())
            {
                var attr = Attribute(field, "Mirror.SyncVarAttribute");
                if (attr == null || field.IsStatic) continue;
                string hookName = attr.Fields.Where(f => f.Name == "hook").Select(f => f.Argument.Value as string).FirstOrDefault();
                setters[field] = MakeSetter(module, type, field, hookName, equal);
            }
        foreach (var type in types)
            foreach (var method in type.Methods.Where(m => m.HasBody && !setters.ContainsValue(m)))
                foreach (var ins in method.Body.Instructions)
                    if (ins.OpCode == OpCodes.Stfld && ins.Operand is FieldDefinition f && setters.TryGetValue(f, out var setter)
                        && !(method.IsConstructor && method.DeclaringType == f.DeclaringType))
                    {
                        ins.OpCode = OpCodes.Call;
                        ins.Operand = setter;
                    }
        return setters.Count;
    }

    static MethodDefinition MakeSetter(ModuleDefinition module, TypeDefinition type, FieldDefinition field, string hookName, MethodReference equal)
    {
        var setter = new MethodDefinition("__SetSyncVar_" + field.Name, MethodAttributes.Assembly | MethodAttributes.HideBySig, module.TypeSystem.Void);
        var value = new ParameterDefinition("value", ParameterAttributes.None, field.FieldType);
        setter.Parameters.Add(value);
        var old = new VariableDefinition(field.FieldType);
        setter.Body.Variables.Add(old);
        setter.Body.InitLocals = true;
        var il = setter.Body.GetILProcessor();
        var change = il.Create(OpCodes.Ldarg_0);
        var isEqual = new GenericInstanceMethod(equal);
        isEqual.GenericArguments.Add(field.FieldType);
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, field); il.Emit(OpCodes.Stloc, old);
        il.Emit(OpCodes.Ldloc, old); il.Emit(OpCodes.Ldarg, value); il.Emit(OpCodes.Call, isEqual);
        il.Emit(OpCodes.Brfalse, change); il.Emit(OpCodes.Ret);
        // Unlike the setter that Mirror's weaver generates, this one marks no dirty bit: a change
        // is stored and passed to the hook, but nothing here sends it to other peers.
        il.Append(change); il.Emit(OpCodes.Ldarg, value); il.Emit(OpCodes.Stfld, field);
        if (hookName != null)
        {
            var hook = FindHook(type, hookName, field.FieldType)
                ?? throw new InvalidOperationException($"{type.FullName}.{field.Name}: hook {hookName} not found");
            il.Emit(OpCodes.Ldarg_0);
            if (hook.Parameters.Count == 2) il.Emit(OpCodes.Ldloc, old);
            il.Emit(OpCodes.Ldarg, value);
            il.Emit(hook.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, module.ImportReference(hook));
        }
        il.Emit(OpCodes.Ret);
        type.Methods.Add(setter);
        return setter;
    }

    static MethodDefinition FindHook(TypeDefinition type, string name, TypeReference fieldType)
    {
        for (var t = type; t != null; t = t.BaseType?.Resolve())
        {
            var hook = t.Methods.FirstOrDefault(m => m.Name == name && !m.IsStatic && m.Parameters.Count is 1 or 2
                && m.Parameters.All(p => p.ParameterType.FullName == fieldType.FullName));
            if (hook != null) return hook;
        }
        return null;
    }

    // [Command] with a trailing `NetworkConnectionToClient sender = null`: if (sender == null) sender = CommandSender(this).
    // [TargetRpc]: if (!TargetIsHere(this, target or null)) return; (a remote client's rpc does not run in this process).
    static int WeaveCalls(List<TypeDefinition> types, MethodReference commandSender, MethodReference targetIsHere)
    {
        int count = 0;
        // Mirror's weaver rewrites [Command] and [TargetRpc] calls into network messages; here the
        // bodies stay in place and run in the calling process, with only a sender filled in before
        // a command and a local-target check before a target rpc.
        foreach (var method in types.SelectMany(t => t.Methods).Where(m => m.HasBody && !m.IsStatic))
        {
            var il = method.Body.GetILProcessor();
            var first = method.Body.Instructions[0];
            var ps = method.Parameters;
            if (Attribute(method, "Mirror.CommandAttribute") != null && ps.Count > 0
                && ps[^1].ParameterType.FullName == "Mirror.NetworkConnectionToClient")
            {
                il.InsertBefore(first, il.Create(OpCodes.Ldarg, ps[^1]));
                il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
                il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
                il.InsertBefore(first, il.Create(OpCodes.Call, commandSender));
                il.InsertBefore(first, il.Create(OpCodes.Starg, ps[^1]));
                count++;
            }
            else if (Attribute(method, "Mirror.TargetRpcAttribute") != null)
            {
                bool hasTarget = ps.Count > 0 && ps[0].ParameterType.FullName is "Mirror.NetworkConnectionToClient" or "Mirror.NetworkConnection";
                il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
                il.InsertBefore(first, hasTarget ? il.Create(OpCodes.Ldarg, ps[0]) : il.Create(OpCodes.Ldnull));
                il.InsertBefore(first, il.Create(OpCodes.Call, targetIsHere));
                il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
                il.InsertBefore(first, il.Create(OpCodes.Ret));
                count++;
            }
        }
        return count;
    }
}
