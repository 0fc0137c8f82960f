/*
 * Shows placard content on a virtual display or hides it, and declares visibility and typing
 * enums.
 */
namespace Galnevia.Host.Core;
public interface IPlacard { ValueTask<StepResult> ShowAsync(VirtualDisplay monitor, PlacardContent content, CancellationToken cancellationToken); ValueTask<StepResult> HideAsync(CancellationToken cancellationToken); }
enum VisibleWho { Owner, Allowed, Trusted }
enum TypingEffect { None, Types, Erases }
