/*
 * Adds device-specific parameter operations to a parameters manager port by passing each call to
 * the brick given at construction. The interface extends the base port contract, and the class
 * holds that same brick under its more specific type so it can reach the extra members. No value
 * is cached, so each result reflects the brick's state at the moment of the call.
 */
using ArchitectureLayer.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;

namespace Ps2ParametersManager
{
    /// <summary>
    /// Implementers must also satisfy every member of IParametersManagerPort.
    /// </summary>
    public interface IPs2ParametersManagerPort : IParametersManagerPort
    {
        void ResetToFactorySettings();
        bool Released();
        bool EnableConsistency();
        bool DisableConsistency();
        void UpdateParameterAfterDisconnect();
        string TransformRealValueToDisplayedValue(IAttribute relatedAttribute, string realValue);
        string TransformDisplayedValueToRealValue(IAttribute relatedAttribute, string displayedValue);
        bool IsMixedTypeParameter(string parameterID);
        string GetParameterUnitID(string sMnemo);
    }

    public class Ps2ParametersManagerPort : ParametersManagerPort, IPs2ParametersManagerPort
    {
        /// <summary>
        /// Refers to the same object the base constructor receives, typed so the extra brick
        /// members can be called.
        /// </summary>
        private readonly Ps2ParametersManagerBrick ps2ParameterManagerBrick;

        public Ps2ParametersManagerPort(ParametersManagerBrick myParametersManagerBrick, IArchitectureElement myPortOwner) : base(myParametersManagerBrick, myPortOwner)
        {
            // The brick must be a Ps2ParametersManagerBrick: otherwise the as-cast stores null and
            // every forwarding method below throws NullReferenceException.
            ps2ParameterManagerBrick = myParametersManagerBrick as Ps2ParametersManagerBrick;
        }

        public bool Released()
        {
            // Read from the brick on each call rather than stored in the port.
            return ps2ParameterManagerBrick.Released;
        }

        public void ResetToFactorySettings()
        {
            ps2ParameterManagerBrick.ResetToFactorySettings();
        }

        public void UpdateParameterAfterDisconnect()
        {
            ps2ParameterManagerBrick.UpdateParameterAfterDisconnect();
        }

        public bool EnableConsistency()
        {
            return ps2ParameterManagerBrick.EnableConsistency();
        }

        public bool DisableConsistency()
        {
            return ps2ParameterManagerBrick.DisableConsistency();
        }

        public string TransformRealValueToDisplayedValue(IAttribute relatedAttribute, string realValue)
        {
            return ps2ParameterManagerBrick.TransformRealValueToDisplayedValue(relatedAttribute, realValue);
        }

        public string TransformDisplayedValueToRealValue(IAttribute relatedAttribute, string displayedValue)
        {
            return ps2ParameterManagerBrick.TransformDisplayedValueToRealValue(relatedAttribute, displayedValue);
        }

        public string GetParameterUnitID(string sMnemo)
        {
            // The mnemonic is passed unchanged to the brick's GetParamterUId.
            return ps2ParameterManagerBrick.GetParamterUId(sMnemo);
        }

        public bool IsMixedTypeParameter(string parameterID)
        {
            return ps2ParameterManagerBrick.IsMixedTypeParameter(parameterID);
        }
    }
}
