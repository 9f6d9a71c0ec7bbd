/*
 * Rewrites Assembly-CSharp.dll so that durability loss and world and network events pass through
 * static hooks on a generated RaftDurability.GameCallbacks class. Patch first finds each target
 * method and the call site it will edit, and throws before adding anything if a signature is
 * unexpected or a lookup does not match exactly one item. It then builds the callback class. Each
 * Invoke method forwards to a public static Delegate field when that field is set, and otherwise
 * runs a default. Finally it splices calls to those Invoke methods into the tool and equipment
 * durability paths, world load, session cleanup, world send and incoming data messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace RaftDurability.Preloader
{
    public static class Patcher
    {
        /// <summary>
        /// Patch receives only the assembly whose file name is listed here.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get; } = new[] { "Assembly-CSharp.dll" };

        public static void Patch(AssemblyDefinition assembly)
        {
            var module = assembly.MainModule;
            // Finding the generated type means the assembly has already been patched. Throwing
            // here stops a second set of hooks and duplicate fields from being added.
            if (module.GetType("RaftDurability.GameCallbacks") != null)
                throw new InvalidOperationException("Raft Durability callbacks already exist. Remove duplicate patchers.");

            var hot = Find(module, "PlayerInventory", "RemoveDurabillityFromHotSlot");
            var equip = Find(module, "PlayerInventory", "RemoveDurabillityFromEquipment");
            var wear = new[] {
                Find(module, "Equipment_ArmorPiece", "RemoveDurability"),
                Find(module, "Equipment_AirBottle", "UpdateEquipment"),
                Find(module, "Equipment_Flipper", "UpdateEquipment"),
                Find(module, "Equipment_HeadLight", "UpdateEquipment") };
            var load = Find(module, "GameManager", "OnWorldRecieved");
            var cleanup = Find(module, "Raft_Network", "CleanupState");
            var send = Find(module, "Raft_Network", "SendWorld");
            var msg = Find(module, "Raft_Network", "OnDataMessageReceived");
            // The injected IL depends on these shapes. hot's single int is the amount passed on to
            // RemoveStacksFromHotSlot, and msg's fourth parameter must be a uint because it is
            // compared with 15 and handed to ReceivePacket.
            if (hot.ReturnType.MetadataType != MetadataType.Boolean || hot.Parameters.Count != 1 ||
                hot.Parameters[0].ParameterType.MetadataType != MetadataType.Int32 ||
                msg.Parameters.Count != 4 || msg.Parameters[3].ParameterType.MetadataType != MetadataType.UInt32)
                throw new InvalidOperationException("Unsupported Raft durability/network signatures.");

            // Single throws if the call is absent or appears more than once, so the hook cannot
            // land on the wrong site. This match also checks the return type, which FindCall does
            // not.
            var hotRemove = hot.Body.Instructions.Single(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference mr &&
                mr.DeclaringType.Name == "PlayerInventory" && mr.Name == "RemoveStacksFromHotSlot" &&
                mr.Parameters.Count == 1 && mr.Parameters[0].ParameterType.MetadataType == MetadataType.Int32 &&
                mr.ReturnType.MetadataType == MetadataType.Boolean);
            var equipRemove = FindCall(equip, "PlayerInventory", "RemoveStacksFromSlot", "Slot", "System.Int32");
            var wearIncrement = wear.Select(m => FindCall(m, "Slot", "IncrementUses", "System.Int32", "System.Boolean")).ToArray();
            // Short-form opcodes are expanded to long forms before anything is inserted, so branch
            // offsets that grow past the short range stay encodable.
            foreach (var method in new[] { hot, equip, load, cleanup, send, msg }.Concat(wear)) method.Body.SimplifyMacros();

            // Abstract plus sealed is the IL form of a C# static class.
            var callbacks = new TypeDefinition("RaftDurability", "GameCallbacks",
                TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed,
                module.TypeSystem.Object);
            module.Types.Add(callbacks);
            // With no delegate assigned, the fallback returns argument 1, so the amount passes
            // through unchanged.
            var toolScale = AddCallback(callbacks, "ScaleToolDurability", module.TypeSystem.Int32, new[] { hot.DeclaringType, module.TypeSystem.Int32 }, il => il.Emit(OpCodes.Ldarg_1));
            var scaled = new VariableDefinition(module.TypeSystem.Int32);
            hot.Body.Variables.Add(scaled);
            // Before the call, the stack holds the receiver and the amount. The callback consumes
            // both and returns the scaled amount, which is stored. ldarg_0 then pushes the
            // instance again as the receiver before the scaled amount is reloaded.
            var il = hot.Body.GetILProcessor();
            foreach (var instruction in new[] { Instruction.Create(OpCodes.Call, toolScale), Instruction.Create(OpCodes.Stloc, scaled),
                Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Ldloc, scaled) })
                il.InsertBefore(hotRemove, instruction);

            // Both slot callbacks take the Slot and the amount, and return the amount unchanged
            // when no delegate is set.
            var equipScale = AddCallback(callbacks, "ScaleEquipmentDurability", module.TypeSystem.Int32, new[] { module.GetType("Slot"), module.TypeSystem.Int32 }, il => il.Emit(OpCodes.Ldarg_1));
            var deltaScale = AddCallback(callbacks, "ScaleEquipmentDelta", module.TypeSystem.Int32, new[] { module.GetType("Slot"), module.TypeSystem.Int32 }, il => il.Emit(OpCodes.Ldarg_1));
            ScaleSlotCall(equip, equipRemove, equipScale, false);
            for (var i = 0; i < wear.Length; i++) ScaleSlotCall(wear[i], wearIncrement[i], deltaScale, true);

            // Every return of the load and cleanup methods now runs its callback just before
            // leaving.
            InsertAtReturns(load, AddCallback(callbacks, "WorldReceived", module.TypeSystem.Void, Array.Empty<TypeReference>()));
            InsertAtReturns(cleanup, AddCallback(callbacks, "SessionReset", module.TypeSystem.Void, Array.Empty<TypeReference>()));
            var sendCallback = AddCallback(callbacks, "SendWorld", module.TypeSystem.Void, new[] { send.Parameters[0].ParameterType });
            // Argument 1 is pushed as the callback's only parameter, which is typed as send's
            // first declared parameter.
            InsertEntry(send, Instruction.Create(OpCodes.Ldarg_1), Instruction.Create(OpCodes.Call, sendCallback));
            var receiveCallback = AddCallback(callbacks, "ReceivePacket", module.TypeSystem.Boolean,
                new[] { msg.DeclaringType, msg.Parameters[1].ParameterType, msg.Parameters[2].ParameterType, msg.Parameters[3].ParameterType },
                il => il.Emit(OpCodes.Ldc_I4_1));
            // This is captured before InsertEntry so that the branches below skip the inserted
            // prologue and land on the method's original first instruction.
            var original = msg.Body.Instructions[0];
            // When the fourth parameter is 15, ReceivePacket gets the instance and the last three
            // parameters. A true result continues into the original body and false returns at
            // once. With no delegate the fallback returns true, so the message is handled as
            // before.
            InsertEntry(msg,
                Instruction.Create(OpCodes.Ldarg, msg.Parameters[3]),
                Instruction.Create(OpCodes.Ldc_I4, 15),
                Instruction.Create(OpCodes.Bne_Un, original),
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Ldarg_2),
                Instruction.Create(OpCodes.Ldarg_3),
                Instruction.Create(OpCodes.Ldarg, msg.Parameters[3]),
                Instruction.Create(OpCodes.Call, receiveCallback),
                Instruction.Create(OpCodes.Brtrue, original),
                Instruction.Create(OpCodes.Ret));
        }

        /// <summary>
        /// A missing type, or zero or several bodied methods with this name, makes this throw
        /// instead of choosing one.
        /// </summary>
        private static MethodDefinition Find(ModuleDefinition module, string type, string method) =>
            module.GetType(type).Methods.Single(candidate => candidate.Name == method && candidate.HasBody);

        /// <summary>
        /// Matches on the declaring type's full name, the method name and the exact ordered
        /// parameter type names. The call site must be unique.
        /// </summary>
        private static Instruction FindCall(MethodDefinition owner, string type, string name, params string[] parameters)
        {
            return owner.Body.Instructions.Single(i => (i.OpCode == OpCodes.Call || i.OpCode == OpCodes.Callvirt) &&
                i.Operand is MethodReference m && m.DeclaringType.FullName == type && m.Name == name &&
                m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(parameters));
        }

        /// <summary>
        /// Rewrites the arguments in place just before call, so the call itself is untouched. Trace
        /// for IncrementUses with stack [slot, n, b]: the flag and amount are stored, leaving
        /// [slot]. dup gives [slot, slot], and ldloc gives [slot, slot, n]. The scale call leaves
        /// [slot, scaled], and ldloc flag restores [slot, scaled, b].
        /// </summary>
        private static void ScaleSlotCall(MethodDefinition owner, Instruction call, MethodReference scale, bool hasTrailingBoolean)
        {
            var amount = new VariableDefinition(owner.Module.TypeSystem.Int32);
            owner.Body.Variables.Add(amount);
            var instructions = new List<Instruction>();
            VariableDefinition flag = null;
            if (hasTrailingBoolean)
            {
                flag = new VariableDefinition(owner.Module.TypeSystem.Boolean);
                owner.Body.Variables.Add(flag);
                instructions.Add(Instruction.Create(OpCodes.Stloc, flag));
            }
            instructions.Add(Instruction.Create(OpCodes.Stloc, amount));
            instructions.Add(Instruction.Create(OpCodes.Dup));
            instructions.Add(Instruction.Create(OpCodes.Ldloc, amount));
            instructions.Add(Instruction.Create(OpCodes.Call, scale));
            if (flag != null) instructions.Add(Instruction.Create(OpCodes.Ldloc, flag));
            foreach (var instruction in instructions) owner.Body.GetILProcessor().InsertBefore(call, instruction);
            // The dup and the callback's arguments add depth on top of the original arguments, so
            // the recorded limit is raised to at least 4.
            owner.Body.MaxStackSize = Math.Max(owner.Body.MaxStackSize, 4);
        }

        /// <summary>
        /// The public static Delegate field and the Invoke method share the callback name, the
        /// method with an Invoke prefix. A consumer assigns the field, and a null field sends
        /// control to the fallback.
        /// </summary>
        private static MethodDefinition AddCallback(TypeDefinition owner, string name, TypeReference returns,
            TypeReference[] parameters, Action<ILProcessor> fallback = null)
        {
            var module = owner.Module;
            var field = new FieldDefinition(name, FieldAttributes.Public | FieldAttributes.Static,
                module.ImportReference(typeof(Delegate)));
            owner.Fields.Add(field);
            var method = new MethodDefinition("Invoke" + name, MethodAttributes.Public | MethodAttributes.Static, returns);
            owner.Methods.Add(method);
            foreach (var p in parameters) method.Parameters.Add(new ParameterDefinition(p));
            var il = method.Body.GetILProcessor();
            var done = Instruction.Create(OpCodes.Nop);
            il.Emit(OpCodes.Ldsfld, field);
            il.Emit(OpCodes.Brfalse, done);
            il.Emit(OpCodes.Ldsfld, field);
            il.Emit(OpCodes.Ldc_I4, parameters.Length);
            il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
            // Builds the object[] that DynamicInvoke needs, boxing value-type arguments so they
            // fit object slots.
            for (var i = 0; i < parameters.Length; i++)
            {
                il.Emit(OpCodes.Dup); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldarg, method.Parameters[i]);
                if (parameters[i].IsValueType) il.Emit(OpCodes.Box, parameters[i]);
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(Delegate).GetMethod("DynamicInvoke")));
            // A void callback discards DynamicInvoke's object result. Otherwise the result is
            // unboxed or cast to the declared return type, which throws if the delegate returns
            // something incompatible.
            if (returns.MetadataType == MetadataType.Void) il.Emit(OpCodes.Pop);
            else il.Emit(OpCodes.Unbox_Any, returns);
            // done is appended after the delegate path's ret, so only the null-field branch
            // reaches the fallback. A callback with no fallback simply returns there.
            il.Emit(OpCodes.Ret); il.Append(done);
            fallback?.Invoke(il);
            il.Emit(OpCodes.Ret);
            return method;
        }

        private static void InsertEntry(MethodDefinition target, params Instruction[] instructions)
        {
            var il = target.Body.GetILProcessor();
            var first = target.Body.Instructions[0];
            // Inserting each one before the same fixed first instruction keeps them in argument
            // order. Existing branches to that instruction bypass them.
            foreach (var instruction in instructions) il.InsertBefore(first, instruction);
        }

        private static void InsertAtReturns(MethodDefinition target, MethodReference callback)
        {
            var il = target.Body.GetILProcessor();
            // The list is copied first because the loop adds instructions. Each ret becomes the
            // callback call, so branches that targeted the ret now run the callback before the new
            // ret.
            foreach (var ret in target.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToArray())
            {
                ret.OpCode = OpCodes.Call;
                ret.Operand = callback;
                il.InsertAfter(ret, Instruction.Create(OpCodes.Ret));
            }
        }
    }
}
