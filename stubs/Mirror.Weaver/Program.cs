// Stand-in for Mirror's weaver: moves each [Command]/[TargetRpc] body into UserCode_<name>
// and makes the method hand its boxed arguments to Mirror.RemoteCalls. Usage: Mirror.Weaver <Game.dll>
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Program
{
    static int Main(string[] args)
    {
        string path = Path.GetFullPath(args[0]);
        string pdbPath = Path.ChangeExtension(path, ".pdb");
        bool pdb = File.Exists(pdbPath);
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(path));
        var reading = new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = pdb };
        if (pdb)
        {
            reading.SymbolStream = new MemoryStream(File.ReadAllBytes(pdbPath));
            reading.SymbolReaderProvider = new PortablePdbReaderProvider();
        }
        var dll = new MemoryStream();
        var symbols = new MemoryStream();
        using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), reading))
        {
            ModuleDefinition module = assembly.MainModule;
            if (module.GetType("Mirror", "Woven") != null) return 0;
            int count = 0;
            AssemblyNameReference mirror = module.AssemblyReferences.FirstOrDefault(r => r.Name == "Mirror");
            if (mirror != null)
            {
                var remoteCalls = new TypeReference("Mirror", "RemoteCalls", module, mirror);
                var behaviour = new TypeReference("Mirror", "NetworkBehaviour", module, mirror);
                foreach (TypeDefinition type in module.GetTypes().ToList())
                foreach (MethodDefinition method in type.Methods.ToList())
                {
                    // Only [Command] and [TargetRpc] methods are rewritten here. Mirror's weaver
                    // also processes other attributes, such as [ClientRpc] methods and [SyncVar]
                    // fields, which this stub leaves untouched.
                    CustomAttribute attribute = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.Namespace == "Mirror"
                        && a.AttributeType.Name is "CommandAttribute" or "TargetRpcAttribute");
                    if (attribute == null) continue;
                    if (method.IsStatic || !method.HasBody || method.ReturnType.MetadataType != MetadataType.Void || method.HasGenericParameters || method.Parameters.Any(p => p.ParameterType.IsByReference))
                    {
                        Console.Error.WriteLine($"Mirror.Weaver: error: {type.FullName}.{method.Name} must be a non-generic void instance method without ref/out parameters");
                        return 1;
                    }
                    string kind = attribute.AttributeType.Name.Substring(0, attribute.AttributeType.Name.Length - "Attribute".Length);
                    Weave(module, type, method, kind, remoteCalls, behaviour);
                    count++;
                }
            }
            module.Types.Add(new TypeDefinition("Mirror", "Woven", TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            var writing = new WriterParameters { WriteSymbols = pdb };
            if (pdb)
            {
                writing.SymbolStream = symbols;
                writing.SymbolWriterProvider = new PortablePdbWriterProvider();
            }
            assembly.Write(dll, writing);
            Console.WriteLine($"Mirror.Weaver: {count} remote call method(s) woven in {Path.GetFileName(path)}");
        }
        File.WriteAllBytes(path, dll.ToArray());
        if (pdb) File.WriteAllBytes(pdbPath, symbols.ToArray());
        return 0;
    }

    static void Weave(ModuleDefinition module, TypeDefinition type, MethodDefinition method, string kind, TypeReference remoteCalls, TypeReference behaviour)
    {
        // The original body, its locals, handlers and debug info move to UserCode_<name>.
        var user = new MethodDefinition("UserCode_" + method.Name, MethodAttributes.Private | MethodAttributes.HideBySig, method.ReturnType);
        foreach (ParameterDefinition p in method.Parameters)
            user.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, p.ParameterType) { Constant = p.HasConstant ? p.Constant : null });
        type.Methods.Add(user);
        MethodBody from = method.Body, to = user.Body;
        to.InitLocals = from.InitLocals;
        foreach (VariableDefinition v in from.Variables) to.Variables.Add(v);
        foreach (Instruction i in from.Instructions)
        {
            if (i.Operand is ParameterDefinition p)
                i.Operand = p == from.ThisParameter ? to.ThisParameter : user.Parameters[p.Index];
            to.Instructions.Add(i);
        }
        foreach (ExceptionHandler h in from.ExceptionHandlers) to.ExceptionHandlers.Add(h);
        user.DebugInformation.Scope = method.DebugInformation.Scope;
        foreach (SequencePoint point in method.DebugInformation.SequencePoints) user.DebugInformation.SequencePoints.Add(point);
        method.DebugInformation.SequencePoints.Clear();
        method.DebugInformation.Scope = null;

        // New body: RemoteCalls.<kind>(this, "<name>", new object[] { args... });
        method.Body = new MethodBody(method);
        ILProcessor il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldstr, method.Name);
        il.Emit(OpCodes.Ldc_I4, method.Parameters.Count);
        il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
        foreach (ParameterDefinition p in method.Parameters)
        {
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Ldc_I4, p.Index);
            il.Emit(OpCodes.Ldarg, p);
            if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) il.Emit(OpCodes.Box, p.ParameterType);
            il.Emit(OpCodes.Stelem_Ref);
        }
        // Arguments go out boxed in an object array to a RemoteCalls method. Mirror's weaver
        // instead emits code that serializes each argument with a NetworkWriter.
        var call = new MethodReference(kind, module.TypeSystem.Void, remoteCalls) { HasThis = false };
        call.Parameters.Add(new ParameterDefinition(behaviour));
        call.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
        call.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
        il.Emit(OpCodes.Call, call);
        il.Emit(OpCodes.Ret);
    }
}
