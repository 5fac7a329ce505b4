// Stand-in for the host API: the component interfaces that src/ implements or casts to.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBChangerElement
    {
    }

    /// <summary>
    /// An objective in a nosepiece.
    /// </summary>
    public interface IMTBObjective : IMTBChangerElement
    {
        double Magnification { get; }

        double Aperture { get; }
    }

    /// <summary>
    /// A tube lens (optovar) in a tube lens changer.
    /// </summary>
    public interface IMTBOptovar : IMTBChangerElement
    {
        double Magnification { get; }
    }

    public interface IMTBApertureChanger
    {
    }

    public interface IMTBBeamsplitterChanger
    {
    }

    public interface IMTBFilterChanger
    {
    }

    public interface IMTBHalfPupilChanger
    {
    }

    public interface IMTBInOutChanger
    {
    }

    public interface IMTBMirrorChanger
    {
    }

    public interface IMTBObjectiveChanger
    {
    }

    public interface IMTBOnOffChanger
    {
    }

    public interface IMTBOpenClosedChanger
    {
    }

    public interface IMTBOptovarChanger
    {
    }

    public interface IMTBReflectorChanger
    {
    }

    public interface IMTBFocus
    {
    }

    public interface IMTBFocusMapping
    {
    }

    public interface IMTBIncubationTemperatureChannel
    {
    }

    public interface IMTBLiveCellScanner
    {
    }

    public interface IMTBLiveCellScannerTray
    {
    }

    public interface IMTBLiveCellScannerTrayChanger
    {
    }
}
