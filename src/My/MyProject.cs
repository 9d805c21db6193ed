/*
 * Exposes one shared MyComputer, a subclass of the Visual Basic runtime's Computer type that adds
 * no members, through the static MyProject.Computer property.
 */
namespace ConsoleApplication1.My;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "11.0.0.0")]
[global::Microsoft.VisualBasic.HideModuleName]
[global::Microsoft.VisualBasic.CompilerServices.StandardModule]
internal sealed class MyProject
{
    /// <summary>
    /// Created once, when the class is first used, so every read of Computer returns this same
    /// instance.
    /// </summary>
    private static readonly MyComputer computer = new MyComputer();

    internal static MyComputer Computer => computer;
}

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "11.0.0.0")]
[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
internal class MyComputer : global::Microsoft.VisualBasic.Devices.Computer
{
}
