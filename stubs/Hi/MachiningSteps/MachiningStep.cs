// Stand-in for the engine's machining step (Hi.MachiningSteps): the step's presented values as
// plain properties; nothing computes them.
using Hi.Common;
using Hi.Geom;
using Hi.NcOpt;

namespace Hi.MachiningSteps
{
    public class MachiningStep
    {
        [Present(Name = "StepIndex")]
        public int StepIndex { get; set; }
        [Present(Name = "FileNo")]
        public int FileNo { get; set; }
        [Present(Name = "LineNo")]
        public int LineNo { get; set; }
        [Present(Name = "FilePath")]
        public string FilePath { get; set; }
        [Present(Name = "LineText")]
        public string LineText { get; set; }
        [Present(Name = "FlagsText")]
        public string FlagsText { get; set; }
        [Present(Name = "EndTimecode")]
        public TimeSpan EndTimecode { get; set; }
        [Present(Name = "AccumulatedTime")]
        public TimeSpan AccumulatedTime { get; set; }
        [Present(Name = "StepDuration")]
        public TimeSpan StepDuration { get; set; }
        [Present(Name = "ToolId")]
        public int ToolId { get; set; }
        [Present(Name = "SpindleSpeed_rpm", TailUnitString = "rpm")]
        public double SpindleSpeed_rpm { get; set; }
        [Present(Name = "Feedrate_mmdmin", TailUnitString = "mm/min")]
        public double Feedrate_mmdmin { get; set; }
        [Present(Name = "FeedPerTooth_mm", TailUnitString = "mm")]
        public double FeedPerTooth_mm { get; set; }
        [Present(Name = "FeedPerCycle_mm", TailUnitString = "mm")]
        public double FeedPerCycle_mm { get; set; }
        [Present(Name = "ToothArcDuration_s", TailUnitString = "s")]
        public double ToothArcDuration_s { get; set; }
        [Present(Name = "SpindleCyclePeriod_s", TailUnitString = "s")]
        public double SpindleCyclePeriod_s { get; set; }
        [Present(Name = "CuttingSpeed_mmds", TailUnitString = "mm/s")]
        public double CuttingSpeed_mmds { get; set; }
        [Present(Name = "BeginSpindleAngle_deg", TailUnitString = "deg")]
        public double BeginSpindleAngle_deg { get; set; }
        [Present(Name = "Cl")]
        public Vec3d Cl { get; set; }
        [Present(Name = "MoveOnProgramCoordinate")]
        public Vec3d MoveOnProgramCoordinate { get; set; }
        [Present(Name = "MovingLength_mm", TailUnitString = "mm")]
        public double MovingLength_mm { get; set; }
        [Present(Name = "IsTouched")]
        public bool IsTouched { get; set; }
        [Present(Name = "CuttingWidth_mm", TailUnitString = "mm")]
        public double CuttingWidth_mm { get; set; }
        [Present(Name = "CuttingDepth_mm", TailUnitString = "mm")]
        public double CuttingDepth_mm { get; set; }
        [Present(Name = "Mrr_mm3ds", TailUnitString = "mm³/s")]
        public double Mrr_mm3ds { get; set; }
        [Present(Name = "ChipThickness_um", TailUnitString = "um")]
        public double ChipThickness_um { get; set; }
        [Present(Name = "ChipThickness_mm", TailUnitString = "mm")]
        public double ChipThickness_mm { get; set; }
        [Present(Name = "ChipVolume_mm3", TailUnitString = "mm³")]
        public double ChipVolume_mm3 { get; set; }
        [Present(Name = "ChipMass_mg", TailUnitString = "mg")]
        public double ChipMass_mg { get; set; }
        [Present(Name = "ProgramSideCusp_um", TailUnitString = "um")]
        public double ProgramSideCusp_um { get; set; }
        [Present(Name = "ReCutDepth_um", TailUnitString = "um")]
        public double ReCutDepth_um { get; set; }
        [Present(Name = "DeltaTipDeflectionOnToolRunningCoordinate_um", TailUnitString = "um")]
        public double DeltaTipDeflectionOnToolRunningCoordinate_um { get; set; }
        [Present(Name = "MaxTipDeflectionOnToolRunningCoordinate_um", TailUnitString = "um")]
        public double MaxTipDeflectionOnToolRunningCoordinate_um { get; set; }
        [Present(Name = "MaxAbsForce_N", TailUnitString = "N")]
        public double MaxAbsForce_N { get; set; }
        [Present(Name = "MaxForceOnToolRunningCoordinate_N", TailUnitString = "N")]
        public double MaxForceOnToolRunningCoordinate_N { get; set; }
        [Present(Name = "AvgForceToToolOnToolRunningCoordinate_N", TailUnitString = "N")]
        public double AvgForceToToolOnToolRunningCoordinate_N { get; set; }
        [Present(Name = "AvgMomentAboutSensor_Nm", TailUnitString = "Nm")]
        public double AvgMomentAboutSensor_Nm { get; set; }
        [Present(Name = "AvgAbsMomentAboutSensorVec3d_Nm", TailUnitString = "Nm")]
        public double AvgAbsMomentAboutSensorVec3d_Nm { get; set; }
        [Present(Name = "ThermalStress_MPa", TailUnitString = "MPa")]
        public double ThermalStress_MPa { get; set; }
        [Present(Name = "WorkpiecePlasticDepth_um", TailUnitString = "um")]
        public double WorkpiecePlasticDepth_um { get; set; }
        [Present(Name = "SpindleInputPower_W", TailUnitString = "W")]
        public double SpindleInputPower_W { get; set; }
        [Present(Name = "SpindleOutputPower_W", TailUnitString = "W")]
        public double SpindleOutputPower_W { get; set; }
        [Present(Name = "AccumulatedSpindleEnergyConsumption_kWh", TailUnitString = "kWh")]
        public double AccumulatedSpindleEnergyConsumption_kWh { get; set; }
        [Present(Name = "MaxMomentAboutToolTip_Nm", TailUnitString = "Nm")]
        public double MaxMomentAboutToolTip_Nm { get; set; }
        [Present(Name = "MaxMomentAboutSensor_Nm", TailUnitString = "Nm")]
        public double MaxMomentAboutSensor_Nm { get; set; }
        [Present(Name = "YieldingStressRatio")]
        public double YieldingStressRatio { get; set; }
        [Present(Name = "AvgMomentAboutToolTip_Nm", TailUnitString = "Nm")]
        public double AvgMomentAboutToolTip_Nm { get; set; }
        [Present(Name = "AvgAbsTorque_Nm", TailUnitString = "Nm")]
        public double AvgAbsTorque_Nm { get; set; }
        [Present(Name = "AvgMomentAboutToolTipOnToolRunningCoordinate_Nm", TailUnitString = "Nm")]
        public double AvgMomentAboutToolTipOnToolRunningCoordinate_Nm { get; set; }
        [Present(Name = "AvgMomentAboutToolTipOnProgramCoordinate_Nm", TailUnitString = "Nm")]
        public double AvgMomentAboutToolTipOnProgramCoordinate_Nm { get; set; }
        [Present(Name = "AvgMomentXyAboutObservationPoint_Nm", TailUnitString = "Nm")]
        public double AvgMomentXyAboutObservationPoint_Nm { get; set; }
        [Present(Name = "AvgMomentXyByMapping_Nm", TailUnitString = "Nm")]
        public double AvgMomentXyByMapping_Nm { get; set; }
        [Present(Name = "AvgAbsTorqueByMapping_Nm", TailUnitString = "Nm")]
        public double AvgAbsTorqueByMapping_Nm { get; set; }
        [Present(Name = "AvgMomentXyErrorRatioWithMapping")]
        public double AvgMomentXyErrorRatioWithMapping { get; set; }
        [Present(Name = "AvgAbsTorqueErrorRatioWithMapping")]
        public double AvgAbsTorqueErrorRatioWithMapping { get; set; }
        [Present(Name = "AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm", TailUnitString = "Nm")]
        public double AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm { get; set; }
        [Present(Name = "AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm", TailUnitString = "Nm")]
        public double AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm { get; set; }
        [Present(Name = "MaxSpindleTorqueRatio")]
        public double MaxSpindleTorqueRatio { get; set; }
        [Present(Name = "ContinueSpindleTorqueRatio")]
        public double ContinueSpindleTorqueRatio { get; set; }
        [Present(Name = "MaxSpindlePowerRatio")]
        public double MaxSpindlePowerRatio { get; set; }
        [Present(Name = "ContinueSpindlePowerRatio")]
        public double ContinueSpindlePowerRatio { get; set; }
        [Present(Name = "ChipTemperature_C", TailUnitString = "C")]
        public double ChipTemperature_C { get; set; }
        [Present(Name = "CutterDermisTemperature_C", TailUnitString = "C")]
        public double CutterDermisTemperature_C { get; set; }
        [Present(Name = "CutterBodyTemperature_C", TailUnitString = "C")]
        public double CutterBodyTemperature_C { get; set; }
        [Present(Name = "WorkpieceDermisTemperature_C", TailUnitString = "C")]
        public double WorkpieceDermisTemperature_C { get; set; }
        [Present(Name = "InstantCraterWear_um", TailUnitString = "um")]
        public double InstantCraterWear_um { get; set; }
        [Present(Name = "AccumulatedCraterWear_um", TailUnitString = "um")]
        public double AccumulatedCraterWear_um { get; set; }
        [Present(Name = "AccumulatedFlankWearDepth_um", TailUnitString = "um")]
        public double AccumulatedFlankWearDepth_um { get; set; }
        [Present(Name = "AccumulatedFlankWearWidth_um", TailUnitString = "um")]
        public double AccumulatedFlankWearWidth_um { get; set; }
        [Present(Name = "SpindleTemperature_C", TailUnitString = "C")]
        public double SpindleTemperature_C { get; set; }
        [Present(Name = "SpindleWorkingTemperatureRatio")]
        public double SpindleWorkingTemperatureRatio { get; set; }
        [Present(Name = "ThermalYieldRatio")]
        public double ThermalYieldRatio { get; set; }

        /// <summary>The pairs of colliding objects, or null when nothing collides.</summary>
        public List<(string, string)> CollidedKeyPairs { get; set; }

        private readonly NcOptOption ncOptOption = new NcOptOption();

        public void UpdateNcOptOption(Action<NcOptOption> update) => update(ncOptOption);
    }
}
