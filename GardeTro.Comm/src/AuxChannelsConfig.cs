/*
 * Turns a receiver and stick configuration into text command lines. ToCliCommands writes one "aux"
 * line per entry in AuxChannels, in list order, then calls the AddSet overloads in a fixed
 * sequence to write one "set key = value" line per scalar setting. The overload picked by each
 * property's type decides how the value is formatted and whether its line is written at all.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GardeTro.Comm {
	public class AuxChannelsConfig {
		/// <summary>
		/// Starts as an empty list, so a fresh instance writes no aux lines and its output begins
		/// with the set lines.
		/// </summary>
		public List<AuxChannelConfig> AuxChannels { get; set; } = new();
		public string? RcInterp { get; set; }
		public string? RcInterpCh { get; set; }
		public string? RcSmoothingType { get; set; }
		public int RcSmoothingInputCutoff { get; set; }
		public int RcSmoothingDerivativeCutoff { get; set; }
		public string? RcSmoothingInputType { get; set; }
		public string? RcSmoothingDerivativeType { get; set; }
		public int RcSmoothingAutoSmoothness { get; set; }
		public int RcSmoothingSetpointCutoff { get; set; }
		public int RcSmoothingThrottleCutoff { get; set; }
		public int RcSmoothingFeedforwardCutoff { get; set; }
		public int RcSmoothingAutoFactorThrottle { get; set; }
		public int RcDeadband { get; set; }
		public int YawDeadband { get; set; }
		public int Deadband3d { get; set; }
		public int StickDeadband { get; set; }
		public int StickDeadbandThreshold { get; set; }
		public bool StickCommandsEnabled { get; set; } = true;
		/// <summary>
		/// The int settings have no skip rule, so these defaults are always written. An untouched
		/// instance emits stick_min = 1000, stick_center = 1500 and stick_max = 2000.
		/// </summary>
		public int StickMin { get; set; } = 1000;
		public int StickCenter { get; set; } = 1500;
		public int StickMax { get; set; } = 2000;
		public int AirModeActivateThreshold { get; set; }
		public int AltHoldDeadband { get; set; }
		public int FpvCamAngleDegrees { get; set; }
		public int RcInterpolationInterval { get; set; }
		public int RcInterpolationChannels { get; set; }

		public string ToCliCommands() {
			StringBuilder sb = new();
			foreach( AuxChannelConfig aux in this.AuxChannels ) {
				// Writes seven fields in a fixed order, separated by single spaces. With integer
				// fields Index 0, ModeId 1, Channel 0, RangeLow 1700, RangeHigh 2100, ModeLogic 0
				// and LinkedTo 0, this writes "aux 0 1 0 1700 2100 0 0".
				sb.AppendLine($"aux {aux.Index} {aux.ModeId} {aux.Channel} {aux.RangeLow} {aux.RangeHigh} {aux.ModeLogic} {aux.LinkedTo}");
			}
			// The set lines come out in the order of these calls, not the order the properties are
			// declared in. For example, alt_hold_deadband comes before stick_commands_enable, so
			// reordering these calls changes the output text.
			AddSet(sb, "rc_interp", this.RcInterp);
			AddSet(sb, "rc_interp_ch", this.RcInterpCh);
			AddSet(sb, "rc_smoothing_type", this.RcSmoothingType);
			AddSet(sb, "rc_smoothing_input_cutoff", this.RcSmoothingInputCutoff);
			AddSet(sb, "rc_smoothing_derivative_cutoff", this.RcSmoothingDerivativeCutoff);
			AddSet(sb, "rc_smoothing_input_type", this.RcSmoothingInputType);
			AddSet(sb, "rc_smoothing_derivative_type", this.RcSmoothingDerivativeType);
			AddSet(sb, "rc_smoothing_auto_smoothness", this.RcSmoothingAutoSmoothness);
			AddSet(sb, "rc_smoothing_setpoint_cutoff", this.RcSmoothingSetpointCutoff);
			AddSet(sb, "rc_smoothing_throttle_cutoff", this.RcSmoothingThrottleCutoff);
			AddSet(sb, "rc_smoothing_feedforward_cutoff", this.RcSmoothingFeedforwardCutoff);
			AddSet(sb, "rc_smoothing_auto_factor_throttle", this.RcSmoothingAutoFactorThrottle);
			AddSet(sb, "rc_deadband", this.RcDeadband);
			AddSet(sb, "yaw_deadband", this.YawDeadband);
			AddSet(sb, "deadband3d", this.Deadband3d);
			AddSet(sb, "stick_deadband", this.StickDeadband);
			AddSet(sb, "stick_deadband_threshold", this.StickDeadbandThreshold);
			AddSet(sb, "alt_hold_deadband", this.AltHoldDeadband);
			AddSet(sb, "stick_commands_enable", this.StickCommandsEnabled);
			AddSet(sb, "stick_min", this.StickMin);
			AddSet(sb, "stick_center", this.StickCenter);
			AddSet(sb, "stick_max", this.StickMax);
			AddSet(sb, "air_mode_activate_threshold", this.AirModeActivateThreshold);
			AddSet(sb, "fpv_cam_angle_degrees", this.FpvCamAngleDegrees);
			AddSet(sb, "rc_interpolation_interval", this.RcInterpolationInterval);
			AddSet(sb, "rc_interpolation_channels", this.RcInterpolationChannels);
			return sb.ToString();
		}

		/// <summary>
		/// Every int is written, even zero, so an unset cutoff still emits a line ending in "= 0".
		/// </summary>
		private static void AddSet(StringBuilder sb, string key, int value) {
			sb.AppendLine($"set {key} = {value}");
		}

		/// <summary>
		/// A null or empty string writes no line at all, so string settings left unassigned are
		/// left out of the output.
		/// </summary>
		private static void AddSet(StringBuilder sb, string key, string? value) {
			if( !string.IsNullOrEmpty(value) ) {
				sb.AppendLine($"set {key} = {value}");
			}
		}

		/// <summary>
		/// Writes ON or OFF rather than True or False; StickCommandsEnabled defaults to true, so it
		/// emits ON unless changed.
		/// </summary>
		private static void AddSet(StringBuilder sb, string key, bool value) {
			sb.AppendLine($"set {key} = {(value ? "ON" : "OFF")}");
		}
	}
}
