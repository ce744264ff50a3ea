using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace CyriBex.Creatures
{
    // Calls a hook with the instance just before the first write of the slip flag.
    public static class SlickWalkingRules
    {
        public static IEnumerable<CodeInstruction> InsertHook(
            IEnumerable<CodeInstruction> instructions,
            System.Reflection.FieldInfo slipping,
            System.Reflection.MethodInfo hook)
        {
            // Only the first write is hooked. Later writes of the flag are left alone.
            bool inserted=false;
            foreach(var instruction in instructions)
            {
                // Before the first write of the flag anywhere.
                if(!inserted
                    && instruction.opcode==OpCodes.Stfld
                    && Equals(instruction.operand ,slipping))
                {
                    // The inserted call takes over the found instruction's labels and block
                    // starts, so jumps and try blocks begin at it; a block end stays put.
                    var self=new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    foreach(var block in instruction.blocks)
                        if(block.blockType!=ExceptionBlockType.EndExceptionBlock)
                            self.blocks.Add(block);
                    instruction.blocks.RemoveAll(block=>block.blockType!=ExceptionBlockType.EndExceptionBlock);
                    yield return self;
                    yield return new CodeInstruction(OpCodes.Call,hook);
                    inserted=true;
                }
                yield return instruction;
            }
            // When no write is found, patching fails here instead of running without the hook.
            if(!inserted) throw new System.InvalidOperationException(
                "Slick walking: no slip flag write found to hook");
        }
    }
}
