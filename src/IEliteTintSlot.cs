/*
 * One material slot as EliteTintCompose builds it: whether the slot's own block is empty, taking
 * the renderer's or the slot's properties, the shader's declared property count, per-property
 * presence on the slot and the renderer, copying one from the renderer, and the final tint.
 */
namespace CyriBex.Creatures
{
    public interface IEliteTintSlot
    {
        bool SlotEmpty { get; }
        int Declared { get; }
        void TakeRenderer();
        void TakeSlot();
        bool SlotHas(int property);
        bool RendererHas(int property);
        void CopyRenderer(int property);
        void Tint();
    }
}
