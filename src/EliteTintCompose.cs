/*
 * Builds a slot's materials before tinting: an empty slot takes the renderer's whole set,
 * otherwise it keeps its own and fills each declared gap from the renderer.
 */
namespace CyriBex.Creatures;

public static class EliteTintCompose
{
    public static void Run(IEliteTintSlot slot)
    {
        if (slot.SlotEmpty)
        {
            slot.TakeRenderer();
        }
        else
        {
            slot.TakeSlot();
            // Slots that hold nothing take the renderer's own material.
            for (int index = 0; index < slot.Declared; index++)
                if (!slot.SlotHas(index) && slot.RendererHas(index))
                    slot.CopyRenderer(index);
        }
        slot.Tint();
    }
}
