/*
 * Shows the live status of one device as a MudBlazor grid, with the device chosen by the Id route
 * value, and builds the markup by hand with RenderTreeBuilder. BuildRenderTree opens a grid whose
 * content calls the section builders in page order. Each section is wrapped by AddSection or
 * follows an AddTitle heading, and shared helpers draw the heading tables, icon-and-label
 * indicator cells and plain text cells. Most indicators read a pair of computed properties that
 * turn a Device flag into an icon and a colour, and fall back to a neutral look whenever
 * Device.Mode is not App. OnParametersSet looks up the Device by Id and subscribes to its
 * PropertyChanged so each change re-renders the page. A DefaultDeviceChanged subscription made in
 * OnInitialized can rebind the page to another device, and Dispose removes both subscriptions.
 */
namespace LANRAVEL.App.Pages
{
	using System;
	using System.Text;
	using System.Runtime.CompilerServices;
	using Microsoft.AspNetCore.Components;
	using Microsoft.AspNetCore.Components.Forms;
	using Microsoft.AspNetCore.Components.Rendering;
	using Microsoft.AspNetCore.Components.Routing;
	using Microsoft.AspNetCore.Components.Web;
	using Microsoft.JSInterop;
	using MudBlazor;
	using LANRAVEL.App;
	using LANRAVEL.App.Shared;
	using LANRAVEL.Core;
	
	/// <summary>
	/// Encoder information page 
	/// </summary>
	[Route("/{Id}")]
	public class Information : ComponentBase, IDisposable
	{
		/// <summary>
		/// Uses sequence numbers 0–2 for the grid alone. The grid's ChildContent is the
		/// BuildGridContent method group cast to RenderFragment, so all sections are rebuilt from
		/// the current Device values on every render.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<MudGrid>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildGridContent);
			builder.CloseComponent();
		}

		/// <summary>
		/// Each call gets a fixed sequence number from 0 to 9 in page order. AddSection and
		/// AddTitle open a region around their output, so the numbers used inside each helper start
		/// again at 0 without clashing with their siblings here.
		/// </summary>
		private void BuildGridContent(RenderTreeBuilder builder)
		{
			AddSection(builder, 0, BuildVideoSection);
			AddSection(builder, 1, BuildDataSection);
			AddSection(builder, 2, BuildStatusSection);
			AddSection(builder, 3, BuildEncodeSection);
			AddTitle(builder, 4, "General Purpose Inputs (GPI)");
			AddSection(builder, 5, BuildInputsSection);
			AddTitle(builder, 6, "Faults");
			AddSection(builder, 7, BuildFaultsSection);
			AddTitle(builder, 8, "Versions");
			AddSection(builder, 9, BuildVersionsSection);
		}

		/// <summary>
		/// Wraps a section's content in a full-width MudItem (xs 12) with body typography. The
		/// region gives the caller's sequence number to the whole block.
		/// </summary>
		private void AddSection(RenderTreeBuilder builder, int sequence, RenderFragment content)
		{
			builder.OpenRegion(sequence);
			builder.OpenComponent<MudItem>(0);
			builder.AddAttribute(1, "Class", "mud-typography mud-typography-body1");
			builder.AddAttribute(2, "xs", 12);
			builder.AddAttribute(3, "ChildContent", content);
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Emits a text-only, full-width grid item styled as a section title, with no bottom
		/// padding, so it sits directly above the section that follows.
		/// </summary>
		private void AddTitle(RenderTreeBuilder builder, int sequence, string title)
		{
			builder.OpenRegion(sequence);
			builder.OpenComponent<MudItem>(0);
			builder.AddAttribute(1, "Class", "info-title pb-0");
			builder.AddAttribute(2, "xs", 12);
			// The title text is added inside the child fragment's own builder, so its sequence
			// number 4 does not collide with the outer attribute numbers.
			builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, title)));
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Emits a one-row, one-cell table with the icon tinted by color, followed by the title. It
		/// serves as the heading of the Video, Data, Status and Encode sections. The five
		/// CloseElement calls match div, td, tr, tbody and table in reverse order.
		/// </summary>
		private void AddHeadingTable(RenderTreeBuilder builder, int sequence, string icon, MudBlazor.Color color, string title)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "table");
			builder.AddAttribute(1, "class", "info-table");
			builder.OpenElement(2, "tbody");
			builder.OpenElement(3, "tr");
			builder.OpenElement(4, "td");
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "d-inline-flex");
			builder.OpenComponent<MudIcon>(7);
			builder.AddAttribute(8, "Class", "mr-2");
			builder.AddAttribute(9, "Icon", icon);
			builder.AddAttribute(10, "Color", color);
			builder.CloseComponent();
			builder.OpenComponent<MudItem>(11);
			builder.AddAttribute(12, "class", "prop-title-l");
			builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(14, title)));
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// Emits only td cells, one per tuple, each holding a small icon and a label, so the caller
		/// must already have opened a tr. Every pass of the loop reuses sequence numbers 0–10,
		/// which Blazor accepts for loop output, and on re-render the cells are matched by
		/// position. An empty array leaves only an empty region.
		/// </summary>
		private void AddIndicators(RenderTreeBuilder builder, int sequence, params (string Icon, MudBlazor.Color Color, string Label)[] cells)
		{
			builder.OpenRegion(sequence);
			foreach (var cell in cells)
			{
				builder.OpenElement(0, "td");
				builder.OpenElement(1, "div");
				builder.AddAttribute(2, "class", "d-inline-flex");
				builder.OpenComponent<MudIcon>(3);
				builder.AddAttribute(4, "Icon", cell.Icon);
				builder.AddAttribute(5, "Color", cell.Color);
				builder.AddAttribute(6, "Size", MudBlazor.Size.Small);
				builder.CloseComponent();
				builder.OpenComponent<MudItem>(7);
				builder.AddAttribute(8, "Class", "info-activity");
				// The lambda captures the foreach variable, which C# creates fresh for each pass,
				// so each cell shows its own label and not the last one.
				builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, cell.Label)));
				builder.CloseComponent();
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseRegion();
		}

		/// <summary>
		/// Emits a single td holding the text inside its own region, so the caller can place
		/// several cells side by side with distinct sequence numbers.
		/// </summary>
		private void AddTextCell(RenderTreeBuilder builder, int sequence, string text)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "td");
			builder.AddContent(1, text);
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// The heading's colour comes from VideoColor. The row below shows the standard and the
		/// format separated by a space, and outside App mode both strings are empty, leaving only
		/// that space.
		/// </summary>
		private void BuildVideoSection(RenderTreeBuilder builder)
		{
			AddHeadingTable(builder, 0, MudBlazor.Icons.Material.Filled.Circle, VideoColor, "Video Locked");
			builder.OpenElement(1, "table");
			builder.AddAttribute(2, "class", "info-table");
			builder.OpenElement(3, "tbody");
			builder.OpenElement(4, "tr");
			builder.OpenElement(5, "td");
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "d-inline-flex");
			builder.AddContent(8, InputStatus1);
			builder.AddContent(9, " ");
			builder.AddContent(10, InputStatus2);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Builds two rows of three indicators, with the port-1 interfaces on the first row and the
		/// port-2 interfaces on the second. The USB labels embed the port names read from Device,
		/// whatever the mode.
		/// </summary>
		private void BuildDataSection(RenderTreeBuilder builder)
		{
			AddHeadingTable(builder, 0, DataIcon, DataColor, "Active Data");
			builder.OpenElement(1, "table");
			builder.AddAttribute(2, "class", "info-table");
			builder.OpenElement(3, "tbody");
			builder.OpenElement(4, "tr");
			AddIndicators(builder, 5,
				(Ethernet1Icon, Ethernet1Color, "Ethernet 1"),
				(Serial1Icon, Serial1Color, "Serial 1"),
				(USB1Icon, USB1Color, $"USB1 ({Device.AppSerial1PortName})"));
			builder.CloseElement();
			builder.OpenElement(6, "tr");
			AddIndicators(builder, 7,
				(Ethernet2Icon, Ethernet2Color, "Ethernet 2"),
				(Serial2Icon, Serial2Color, "Serial 2"),
				(USB2Icon, USB2Color, $"USB2 ({Device.AppSerial2PortName})"));
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Builds three rows holding three, two and one indicators. The heading uses FaultsColor,
		/// so it turns to Error whenever ActiveFaults is set, even though the rows below show other
		/// states.
		/// </summary>
		private void BuildStatusSection(RenderTreeBuilder builder)
		{
			AddHeadingTable(builder, 0, MudBlazor.Icons.Material.Filled.Circle, FaultsColor, "Fault and Status");
			builder.OpenElement(1, "table");
			builder.AddAttribute(2, "class", "info-table");
			builder.OpenElement(3, "tbody");
			builder.OpenElement(4, "tr");
			AddIndicators(builder, 5,
				(AudioIcon, AudioColor, "Audio"),
				(Power1Icon, Power1Color, "Power 1"),
				(GPIIcon, GPIColor, "GPI"));
			builder.CloseElement();
			builder.OpenElement(6, "tr");
			AddIndicators(builder, 7,
				(USBIcon, USBColor, "USB"),
				(Power2Icon, Power2Color, "Power 2"));
			builder.CloseElement();
			builder.OpenElement(8, "tr");
			AddIndicators(builder, 9,
				(PlayerIcon, PlayerColor, "Player"));
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// The first row starts with a fixed header (a blank cell plus Field 1 and Field 2) and
		/// then adds the XDS and Lift indicators to the same row. The Mode and Port rows each show
		/// a label cell followed by the field-1 and field-2 text. Outside App mode LiftLines is
		/// empty, so the label reads just "Lift ".
		/// </summary>
		private void BuildEncodeSection(RenderTreeBuilder builder)
		{
			AddHeadingTable(builder, 0, EncodeIcon, EncodeColor, "Caption Encode");
			builder.OpenElement(1, "table");
			builder.AddAttribute(2, "class", "info-table");
			builder.OpenElement(3, "tbody");
			builder.OpenElement(4, "tr");
			// AddMarkupContent inserts the literal as raw HTML. That is why it holds only a fixed
			// string and no device data.
			builder.AddMarkupContent(5, "<td></td><td>Field 1</td><td>Field 2</td>");
			AddIndicators(builder, 6,
				(XDSIcon, XDSColor, "XDS"),
				(LiftEnableIcon, LiftEnableColor, "Lift " + LiftLines));
			builder.CloseElement();
			builder.OpenElement(7, "tr");
			builder.AddMarkupContent(8, "<td>Mode</td>");
			AddTextCell(builder, 9, Field1Mode);
			AddTextCell(builder, 10, Field2Mode);
			builder.CloseElement();
			builder.OpenElement(11, "tr");
			builder.AddMarkupContent(12, "<td>Port</td>");
			AddTextCell(builder, 13, Field1Port);
			AddTextCell(builder, 14, Field2Port);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// This table has no tbody element, unlike the sections above. LiftEnable appears here a
		/// second time, and the "Decode2 Switch" label is driven by the GPI5 flag.
		/// </summary>
		private void BuildInputsSection(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "table");
			builder.AddAttribute(1, "class", "info-table");
			builder.OpenElement(2, "tr");
			AddIndicators(builder, 3,
				(LiftEnableIcon, LiftEnableColor, "Lift"),
				(BypassIcon, BypassColor, "Bypass"),
				(DecodeSwitchIcon, DecodeSwitchColor, "Decode1 Switch"),
				(Field1SwitchIcon, Field1SwitchColor, "Field1 Switch"));
			builder.CloseElement();
			builder.OpenElement(4, "tr");
			AddIndicators(builder, 5,
				(GPI5Icon, GPI5Color, "Decode2 Switch"),
				(GPI6Icon, GPI6Color, "Future"),
				(GPI7Icon, GPI7Color, "Future"),
				(GPI8Icon, GPI8Color, "Future"));
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// All three cells always use the filled circle icon, so only the colour shows the state:
		/// Error when the fault flag is set, Success when clear, and Default outside App mode.
		/// </summary>
		private void BuildFaultsSection(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "table");
			builder.AddAttribute(1, "class", "info-table");
			builder.OpenElement(2, "tr");
			AddIndicators(builder, 3,
				(MudBlazor.Icons.Material.Filled.Circle, Fault1Color, "Missing Supply"),
				(MudBlazor.Icons.Material.Filled.Circle, Fault2Color, "Fan Fault"),
				(MudBlazor.Icons.Material.Filled.Circle, Fault3Color, "FPGA Overtemp"));
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// The header row is fixed markup. The version strings are read straight from Device and,
		/// unlike the other sections, are shown without any mode check.
		/// </summary>
		private void BuildVersionsSection(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "table");
			builder.AddAttribute(1, "class", "info-table");
			builder.AddMarkupContent(2, "<tr><th>FPGA</th><th>Microcontroller</th><th>Bootloader</th></tr>");
			builder.OpenElement(3, "tr");
			builder.OpenElement(4, "td");
			builder.AddContent(5, Device.FpgaVersion);
			builder.CloseElement();
			builder.OpenElement(6, "td");
			builder.AddContent(7, Device.AppVersion);
			builder.CloseElement();
			builder.OpenElement(8, "td");
			builder.AddContent(9, Device.BootloaderVersion);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Supplied by MainLayout as a cascading value. OnParametersSet writes to it directly, so
		/// the page must be rendered inside that layout.
		/// </summary>
		[CascadingParameter]
		public MainLayout Layout { get; set; }

		/// <summary>
		/// The route segment. It is used as the serial number for the device lookup and is checked
		/// by IsValidSerialNumber when the default device changes.
		/// </summary>
		[Parameter] public string Id { get; set; }

		/// <summary>
		/// The device currently shown and subscribed to. It is null until the first OnParametersSet
		/// and again after Dispose, and every computed property below dereferences it; the Blazor
		/// lifecycle runs OnParametersSet before the first render.
		/// </summary>
		private Device Device { get; set; }

		/// <summary>
		/// Turns the lift setting into the suffix of the "Lift" label. For example, AllToTop4
		/// produces "Lift to Top 4 Lines". An unmapped value shows "UNTRANSLATED " followed by the
		/// enum value, so a new enum member is visible on the page rather than hidden.
		/// </summary>
		private string LiftLines
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return "";
				switch (Device.LiftLines)
				{
					case LANRAVEL.Core.LiftLines.Lower2Lines: return "Lower 2 Lines";
					case LANRAVEL.Core.LiftLines.Lower3Lines: return "Lower 3 Lines";
					case LANRAVEL.Core.LiftLines.Lower4Lines: return "Lower 4 Lines";
					case LANRAVEL.Core.LiftLines.AllToTop4: return "to Top 4 Lines";

					default: return $"UNTRANSLATED {Device.LiftLines}";
				}
			}
		}

		/// <summary>
		/// Sets the pattern that every Icon/Color pair in this class follows. Outside App mode the
		/// result is a two-tone circle with Default colour. In App mode a true flag gives a filled
		/// circle with Success, and a false flag gives the two-tone circle with Default. So only
		/// App mode with the flag set looks active.
		/// </summary>
		private string USB1Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.USB1 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		/// <summary>
		/// Gives the same result as USB1Icon's rules, in colour form: Success only when the mode is
		/// App and USB1 is set.
		/// </summary>
		private MudBlazor.Color USB1Color { get => Device.Mode == DeviceMode.App ? (Device.USB1 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string USB2Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.USB2 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color USB2Color { get => Device.Mode == DeviceMode.App ? (Device.USB2 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		/// <summary>
		/// Reads USBAudio, not USB1 or USB2. It feeds the plain "USB" indicator in the status
		/// section.
		/// </summary>
		private string USBIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.USBAudio ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color USBColor { get => Device.Mode == DeviceMode.App ? (Device.USBAudio ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		/// <summary>
		/// Reads PlayerConnected, which drives the "Player" cell on the last status row.
		/// </summary>
		private string PlayerIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.PlayerConnected ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color PlayerColor { get => Device.Mode == DeviceMode.App ? (Device.PlayerConnected ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string XDSIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.XDS ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color XDSColor { get => Device.Mode == DeviceMode.App ? (Device.XDS ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		/// <summary>
		/// Used twice, by the encode section's "Lift" cell and by the GPI row, so both always show
		/// the same state.
		/// </summary>
		private string LiftEnableIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.LiftEnable ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color LiftEnableColor { get => Device.Mode == DeviceMode.App ? (Device.LiftEnable ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string BypassIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Bypass ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color BypassColor { get => Device.Mode == DeviceMode.App ? (Device.Bypass ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string DecodeSwitchIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.DecodeSwitch ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color DecodeSwitchColor { get => Device.Mode == DeviceMode.App ? (Device.DecodeSwitch ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string Field1SwitchIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Field1Switch ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color Field1SwitchColor { get => Device.Mode == DeviceMode.App ? (Device.Field1Switch ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }


		/// <summary>
		/// GPI5 drives the cell labelled "Decode2 Switch". GPI6 to GPI8 below follow the same
		/// pattern for the cells labelled "Future".
		/// </summary>
		private string GPI5Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.GPI5 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color GPI5Color { get => Device.Mode == DeviceMode.App ? (Device.GPI5 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string GPI6Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.GPI6 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color GPI6Color { get => Device.Mode == DeviceMode.App ? (Device.GPI6 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string GPI7Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.GPI7 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color GPI7Color { get => Device.Mode == DeviceMode.App ? (Device.GPI7 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string GPI8Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.GPI8 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color GPI8Color { get => Device.Mode == DeviceMode.App ? (Device.GPI8 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }


		private string Power1Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Power1 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color Power1Color { get => Device.Mode == DeviceMode.App ? (Device.Power1 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string Power2Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Power2 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color Power2Color { get => Device.Mode == DeviceMode.App ? (Device.Power2 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		/// <summary>
		/// The status section's GPI indicator reads the single Device.GPI flag, separate from the
		/// individual GPI5–GPI8 flags.
		/// </summary>
		private string GPIIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.GPI ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color GPIColor { get => Device.Mode == DeviceMode.App ? (Device.GPI ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }



		private string EncodeIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Encode ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color EncodeColor { get => Device.Mode == DeviceMode.App ? (Device.Encode ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string Serial1Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Serial1 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color Serial1Color { get => Device.Mode == DeviceMode.App ? (Device.Serial1 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string Serial2Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Serial2 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color Serial2Color { get => Device.Mode == DeviceMode.App ? (Device.Serial2 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string Ethernet1Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Ethernet1 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color Ethernet1Color { get => Device.Mode == DeviceMode.App ? (Device.Ethernet1 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		private string Ethernet2Icon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.Ethernet2 ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color Ethernet2Color { get => Device.Mode == DeviceMode.App ? (Device.Ethernet2 ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		/// <summary>
		/// Reads AudioPresent for the "Audio" status cell.
		/// </summary>
		private string AudioIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.AudioPresent ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color AudioColor { get => Device.Mode == DeviceMode.App ? (Device.AudioPresent ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		/// <summary>
		/// Unlike the two-state pairs, this has four outcomes. Outside App mode it is Default. If
		/// video is not locked it is Error. If video is locked and FaultBridge is set it is
		/// Warning; for example, locked with FaultBridge true still shows Warning, not Success.
		/// Otherwise it is Success.
		/// </summary>
		private MudBlazor.Color VideoColor
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Color.Default;
				if (!Device.VideoLocked) return MudBlazor.Color.Error;
				return Device.FaultBridge ? MudBlazor.Color.Warning : MudBlazor.Color.Success;
			}
		}

		/// <summary>
		/// DataIcon and DataColor drive the "Active Data" heading from the ActiveData flag.
		/// </summary>
		private string DataIcon
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return MudBlazor.Icons.Material.TwoTone.Circle;
				return Device.ActiveData ? MudBlazor.Icons.Material.Filled.Circle : MudBlazor.Icons.Material.TwoTone.Circle;
			}
		}
		private MudBlazor.Color DataColor { get => Device.Mode == DeviceMode.App ? (Device.ActiveData ? MudBlazor.Color.Success : MudBlazor.Color.Default) : MudBlazor.Color.Default; }

		/// <summary>
		/// These four reverse the usual mapping: a set flag means Error and a clear flag means
		/// Success. A device in App mode with no faults therefore shows green, while any other mode
		/// shows Default.
		/// </summary>
		private MudBlazor.Color FaultsColor { get => Device.Mode == DeviceMode.App ? (Device.ActiveFaults ? MudBlazor.Color.Error : MudBlazor.Color.Success) : MudBlazor.Color.Default; }
		private MudBlazor.Color Fault1Color { get => Device.Mode == DeviceMode.App ? (Device.Fault1 ? MudBlazor.Color.Error : MudBlazor.Color.Success) : MudBlazor.Color.Default; }
		private MudBlazor.Color Fault2Color { get => Device.Mode == DeviceMode.App ? (Device.Fault2 ? MudBlazor.Color.Error : MudBlazor.Color.Success) : MudBlazor.Color.Default; }
		private MudBlazor.Color Fault3Color { get => Device.Mode == DeviceMode.App ? (Device.Fault3 ? MudBlazor.Color.Error : MudBlazor.Color.Success) : MudBlazor.Color.Default; }

		/// <summary>
		/// Turns the video standard into a short label for the video row. Any value not listed
		/// becomes "Invalid", not the raw enum name.
		/// </summary>
		private string InputStatus1
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return "";
				switch (Device.VideoStandard)
				{
					case VideoStandards.SD: return "SD";
					case VideoStandards.HD: return "HD";
					case VideoStandards.ThreeG_B: return "3GB";
					case VideoStandards.ThreeG_A: return "3GA";
					default: return "Invalid";
				}
			}
		}

		/// <summary>
		/// Turns the detected video format into a resolution and rate label, such as Hd1080i59_94
		/// to "1080I 59.94Hz". Any unlisted value becomes "Invalid".
		/// </summary>
		private string InputStatus2
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return "";
				switch (Device.VideoFormat)
				{
					case VideoFormats.Ntsc525_59_94: return "525I 59.94Hz";
					case VideoFormats.Pal625_50: return "625I 50Hz";
					case VideoFormats.Hd720p60: return "720P 60Hz";
					case VideoFormats.Hd720p59_94: return "720P 59.94Hz";
					case VideoFormats.Hd720p50: return "720P 50Hz";
					case VideoFormats.Hd720p30: return "720P 30Hz";
					case VideoFormats.Hd720p29_97: return "720P 29.97Hz";
					case VideoFormats.Hd720p25: return "720P 25Hz";
					case VideoFormats.Hd720p24: return "720P 24Hz";
					case VideoFormats.Hd720p23_98: return "720P 23.98Hz";
					case VideoFormats.Hd1080p60: return "1080P 60Hz";
					case VideoFormats.Hd1080p59_94: return "1080P 59.94Hz";
					case VideoFormats.Hd1080p50: return "1080P 50Hz";
					case VideoFormats.Hd1080p30: return "1080P 30Hz";
					case VideoFormats.Hd1080p29_97: return "1080P 29.97Hz";
					case VideoFormats.Hd1080p25: return "1080P 25Hz";
					case VideoFormats.Hd1080p24: return "1080P 24Hz";
					case VideoFormats.Hd1080p23_98: return "1080P 23.98Hz";
					case VideoFormats.Hd1080i60: return "1080I 60Hz";
					case VideoFormats.Hd1080i59_94: return "1080I 59.94Hz";
					case VideoFormats.Hd1080i50: return "1080I 50Hz";
					case VideoFormats.Hd1080sF30: return "1080S 30Hz";
					case VideoFormats.Hd1080sF29_97: return "1080S 29.97Hz";
					case VideoFormats.Hd1080sF25: return "1080S 25Hz";
					case VideoFormats.Hd1080sF24: return "1080S 24Hz";
					case VideoFormats.Hd1080sF23_98: return "1080S 23.98Hz";
					default: return "Invalid";
				}
			}
		}



		/// <summary>
		/// Turns the current field-1 mode into display text. An unlisted value shows "UNTRANSLATED"
		/// followed by the enum value. Field2Mode must be kept in step with this list.
		/// </summary>
		private string Field1Mode
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return "";
				switch (Device.CurrentField1Mode)
				{
					case CurrentFieldMode.None: return "None";
					case CurrentFieldMode.Bypass: return "Bypass";
					case CurrentFieldMode.Reencode: return "Reencode";
					case CurrentFieldMode.Null: return "Null";
					case CurrentFieldMode.Ready: return "Ready";
					case CurrentFieldMode.Insert: return "Insert";
					case CurrentFieldMode.Newswire2: return "Newswire2";
					case CurrentFieldMode.Newswire3: return "Newswire3";
					case CurrentFieldMode.Bridge: return "Bridge";
					case CurrentFieldMode.Test: return "Test";
					case CurrentFieldMode.RemoteBypass: return "Remote bypass";

					default: return $"UNTRANSLATED {Device.CurrentField1Mode}";
				}
			}
		}
		/// <summary>
		/// Turns the field-1 encoder port into display text, with the same "UNTRANSLATED" fallback
		/// for unlisted values.
		/// </summary>
		private string Field1Port
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return "";
				switch (Device.CurrentField1Port)
				{
					case EncoderPort.None: return "None";
					case EncoderPort.USB1: return "USB 1";
					case EncoderPort.USB2: return "USB 2";
					case EncoderPort.Serial1: return "Serial 1";
					case EncoderPort.Serial2: return "Serial 2";
					case EncoderPort.Ethernet1: return "Ethernet 1";
					case EncoderPort.Ethernet2: return "Ethernet 2";

					default: return $"UNTRANSLATED {Device.CurrentField1Port}";
				}
			}
		}

		/// <summary>
		/// Mirrors Field1Mode but reads CurrentField2Mode, so both columns of the Mode row use the
		/// same wording.
		/// </summary>
		private string Field2Mode
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return "";
				switch (Device.CurrentField2Mode)
				{
					case CurrentFieldMode.None: return "None";
					case CurrentFieldMode.Bypass: return "Bypass";
					case CurrentFieldMode.Reencode: return "Reencode";
					case CurrentFieldMode.Null: return "Null";
					case CurrentFieldMode.Ready: return "Ready";
					case CurrentFieldMode.Insert: return "Insert";
					case CurrentFieldMode.Newswire2: return "Newswire2";
					case CurrentFieldMode.Newswire3: return "Newswire3";
					case CurrentFieldMode.Bridge: return "Bridge";
					case CurrentFieldMode.Test: return "Test";
					case CurrentFieldMode.RemoteBypass: return "Remote bypass";

					default: return $"UNTRANSLATED {Device.CurrentField2Mode}";
				}
			}
		}
		/// <summary>
		/// Mirrors Field1Port but reads CurrentField2Port.
		/// </summary>
		private string Field2Port
		{
			get
			{
				if (Device.Mode != DeviceMode.App) return "";
				switch (Device.CurrentField2Port)
				{
					case EncoderPort.None: return "None";
					case EncoderPort.USB1: return "USB 1";
					case EncoderPort.USB2: return "USB 2";
					case EncoderPort.Serial1: return "Serial 1";
					case EncoderPort.Serial2: return "Serial 2";
					case EncoderPort.Ethernet1: return "Ethernet 1";
					case EncoderPort.Ethernet2: return "Ethernet 2";

					default: return $"UNTRANSLATED {Device.CurrentField2Port}";
				}
			}
		}

		/// <summary>
		/// Subscribes once for the life of the component instance. Dispose removes the handler,
		/// otherwise the device manager would keep this page alive and keep calling it.
		/// </summary>
		protected override void OnInitialized()
		{
			base.OnInitialized();
			Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
		}

		/// <summary>
		/// Runs before the first render and again whenever parameters change, including when the
		/// same component is reused for another Id. It pushes the Id, title and MustBeInApp flag
		/// into the layout, then resolves the device so the render that follows has a Device to
		/// read.
		/// </summary>
		protected override void OnParametersSet()
		{
			base.OnParametersSet();
			Layout.Id = Id;
			Layout.Title = "Information";
			Layout.MustBeInApp = true;

			DeviceHasChanged();
		}

		/// <summary>
		/// PropertyChanged may be raised off the renderer's thread, so InvokeAsync schedules
		/// StateHasChanged on the component's dispatcher. Any property change causes a full
		/// re-render of the page.
		/// </summary>
		private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			InvokeAsync(StateHasChanged);
		}

		/// <summary>
		/// When Id is a valid serial number, the page stays on that device and changes to the
		/// default are ignored. Otherwise DeviceHasChanged repeats the lookup by Id and rebinds if
		/// it now returns a different device.
		/// </summary>
		private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
		{
			if (!DeviceManager.IsValidSerialNumber(Id))
				DeviceHasChanged();
		}

		/// <summary>
		/// Looks up the device for the current Id and, only if it differs, moves the
		/// PropertyChanged subscription to the new device and asks for a re-render.
		/// </summary>
		private void DeviceHasChanged()
		{
			Device device = Program.DeviceManager.GetDeviceBySerialNumber(Id);
			// The check compares references. A repeat call that returns the same device does
			// nothing, which keeps the handler from being attached twice.
			if (Device != device)
			{
				// The page must detach from the old device before the field is overwritten.
				// Otherwise the old device would keep triggering renders of this page.
				if (Device != null) Device.PropertyChanged -= Device_PropertyChanged;
				Device = device;
				Device.PropertyChanged += Device_PropertyChanged;
				// we need to refresh the display
				InvokeAsync(StateHasChanged);
			}
		}

		/// <summary>
		/// Blazor calls this when the component is removed. It detaches from both the device
		/// manager and the device, and clears Device so nothing keeps a reference to this page.
		/// </summary>
		public void Dispose()
		{
			Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
			if (Device != null)
			{
				Device.PropertyChanged -= Device_PropertyChanged;
				Device = null;
			}
		}

		[Inject]
		private NavigationManager NavigationManager { get; set; }
	}
}
