using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.UI.Accessibility;

/// <summary>
/// The UI Automation client: elements from windows, points and focus, tree walkers, conditions, cache requests and event registration. Created as the CUIAutomation8 coclass.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomation
{
    BOOL CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);

    unsafe BOOL CompareRuntimeIds(SAFEARRAY* runtimeId1, SAFEARRAY* runtimeId2);

    IUIAutomationElement GetRootElement();

    IUIAutomationElement ElementFromHandle(HWND hwnd);

    IUIAutomationElement ElementFromPoint(Point pt);

    IUIAutomationElement GetFocusedElement();

    IUIAutomationElement GetRootElementBuildCache(IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement ElementFromHandleBuildCache(HWND hwnd, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement ElementFromPointBuildCache(Point pt, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement GetFocusedElementBuildCache(IUIAutomationCacheRequest cacheRequest);

    IUIAutomationTreeWalker CreateTreeWalker(IUIAutomationCondition pCondition);

    IUIAutomationTreeWalker ControlViewWalker { get; }

    IUIAutomationTreeWalker ContentViewWalker { get; }

    IUIAutomationTreeWalker RawViewWalker { get; }

    IUIAutomationCondition RawViewCondition { get; }

    IUIAutomationCondition ControlViewCondition { get; }

    IUIAutomationCondition ContentViewCondition { get; }

    IUIAutomationCacheRequest CreateCacheRequest();

    IUIAutomationCondition CreateTrueCondition();

    IUIAutomationCondition CreateFalseCondition();

    IUIAutomationCondition CreatePropertyCondition(UIA_PROPERTY_ID propertyId, [MarshalAs(UnmanagedType.Struct)] object value);

    IUIAutomationCondition CreatePropertyConditionEx(UIA_PROPERTY_ID propertyId, [MarshalAs(UnmanagedType.Struct)] object value, PropertyConditionFlags flags);

    IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);

    unsafe IUIAutomationCondition CreateAndConditionFromArray(SAFEARRAY* conditions);

    IUIAutomationCondition CreateAndConditionFromNativeArray([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IUIAutomationCondition[] conditions, int conditionCount);

    IUIAutomationCondition CreateOrCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);

    unsafe IUIAutomationCondition CreateOrConditionFromArray(SAFEARRAY* conditions);

    IUIAutomationCondition CreateOrConditionFromNativeArray([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IUIAutomationCondition[] conditions, int conditionCount);

    IUIAutomationCondition CreateNotCondition(IUIAutomationCondition condition);

    void AddAutomationEventHandler(UIA_EVENT_ID eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationEventHandler handler);

    void RemoveAutomationEventHandler(UIA_EVENT_ID eventId, IUIAutomationElement element, IUIAutomationEventHandler handler);

    void AddPropertyChangedEventHandlerNativeArray(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationPropertyChangedEventHandler handler, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] UIA_PROPERTY_ID[] propertyArray, int propertyCount);

    unsafe void AddPropertyChangedEventHandler(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationPropertyChangedEventHandler handler, SAFEARRAY* propertyArray);

    void RemovePropertyChangedEventHandler(IUIAutomationElement element, IUIAutomationPropertyChangedEventHandler handler);

    void AddStructureChangedEventHandler(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationStructureChangedEventHandler handler);

    void RemoveStructureChangedEventHandler(IUIAutomationElement element, IUIAutomationStructureChangedEventHandler handler);

    void AddFocusChangedEventHandler(IUIAutomationCacheRequest cacheRequest, IUIAutomationFocusChangedEventHandler handler);

    void RemoveFocusChangedEventHandler(IUIAutomationFocusChangedEventHandler handler);

    void RemoveAllEventHandlers();

    unsafe SAFEARRAY* IntNativeArrayToSafeArray([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] array, int arrayCount);

    unsafe int IntSafeArrayToNativeArray(SAFEARRAY* intArray, int** array);

    [return: MarshalAs(UnmanagedType.Struct)]
    object RectToVariant(RECT rc);

    RECT VariantToRect([MarshalAs(UnmanagedType.Struct)] object var);

    unsafe int SafeArrayToRectNativeArray(SAFEARRAY* rects, RECT** rectArray);

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object CreateProxyFactoryEntry([MarshalAs(UnmanagedType.IUnknown)] object factory);

    object ProxyFactoryMapping { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

    BSTR GetPropertyProgrammaticName(UIA_PROPERTY_ID property);

    BSTR GetPatternProgrammaticName(UIA_PATTERN_ID pattern);

    unsafe void PollForPotentialSupportedPatterns(IUIAutomationElement pElement, out SAFEARRAY* patternIds, out SAFEARRAY* patternNames);

    unsafe void PollForPotentialSupportedProperties(IUIAutomationElement pElement, out SAFEARRAY* propertyIds, out SAFEARRAY* propertyNames);

    BOOL CheckNotSupported([MarshalAs(UnmanagedType.Struct)] object value);

    object ReservedNotSupportedValue { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

    object ReservedMixedAttributeValue { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

    IUIAutomationElement ElementFromIAccessible([MarshalAs(UnmanagedType.IUnknown)] object accessible, int childId);

    IUIAutomationElement ElementFromIAccessibleBuildCache([MarshalAs(UnmanagedType.IUnknown)] object accessible, int childId, IUIAutomationCacheRequest cacheRequest);
}

/// <summary>
/// IUIAutomation with the connection and transaction timeouts (milliseconds) that bound calls into unresponsive providers. Created as the CUIAutomation8 coclass.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("34723AFF-0C9D-49D0-9896-7AB52DF8CD8A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomation2 : IUIAutomation
{
    new BOOL CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);

    new unsafe BOOL CompareRuntimeIds(SAFEARRAY* runtimeId1, SAFEARRAY* runtimeId2);

    new IUIAutomationElement GetRootElement();

    new IUIAutomationElement ElementFromHandle(HWND hwnd);

    new IUIAutomationElement ElementFromPoint(Point pt);

    new IUIAutomationElement GetFocusedElement();

    new IUIAutomationElement GetRootElementBuildCache(IUIAutomationCacheRequest cacheRequest);

    new IUIAutomationElement ElementFromHandleBuildCache(HWND hwnd, IUIAutomationCacheRequest cacheRequest);

    new IUIAutomationElement ElementFromPointBuildCache(Point pt, IUIAutomationCacheRequest cacheRequest);

    new IUIAutomationElement GetFocusedElementBuildCache(IUIAutomationCacheRequest cacheRequest);

    new IUIAutomationTreeWalker CreateTreeWalker(IUIAutomationCondition pCondition);

    new IUIAutomationTreeWalker ControlViewWalker { get; }

    new IUIAutomationTreeWalker ContentViewWalker { get; }

    new IUIAutomationTreeWalker RawViewWalker { get; }

    new IUIAutomationCondition RawViewCondition { get; }

    new IUIAutomationCondition ControlViewCondition { get; }

    new IUIAutomationCondition ContentViewCondition { get; }

    new IUIAutomationCacheRequest CreateCacheRequest();

    new IUIAutomationCondition CreateTrueCondition();

    new IUIAutomationCondition CreateFalseCondition();

    new IUIAutomationCondition CreatePropertyCondition(UIA_PROPERTY_ID propertyId, [MarshalAs(UnmanagedType.Struct)] object value);

    new IUIAutomationCondition CreatePropertyConditionEx(UIA_PROPERTY_ID propertyId, [MarshalAs(UnmanagedType.Struct)] object value, PropertyConditionFlags flags);

    new IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);

    new unsafe IUIAutomationCondition CreateAndConditionFromArray(SAFEARRAY* conditions);

    new IUIAutomationCondition CreateAndConditionFromNativeArray([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IUIAutomationCondition[] conditions, int conditionCount);

    new IUIAutomationCondition CreateOrCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);

    new unsafe IUIAutomationCondition CreateOrConditionFromArray(SAFEARRAY* conditions);

    new IUIAutomationCondition CreateOrConditionFromNativeArray([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IUIAutomationCondition[] conditions, int conditionCount);

    new IUIAutomationCondition CreateNotCondition(IUIAutomationCondition condition);

    new void AddAutomationEventHandler(UIA_EVENT_ID eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationEventHandler handler);

    new void RemoveAutomationEventHandler(UIA_EVENT_ID eventId, IUIAutomationElement element, IUIAutomationEventHandler handler);

    new void AddPropertyChangedEventHandlerNativeArray(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationPropertyChangedEventHandler handler, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] UIA_PROPERTY_ID[] propertyArray, int propertyCount);

    new unsafe void AddPropertyChangedEventHandler(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationPropertyChangedEventHandler handler, SAFEARRAY* propertyArray);

    new void RemovePropertyChangedEventHandler(IUIAutomationElement element, IUIAutomationPropertyChangedEventHandler handler);

    new void AddStructureChangedEventHandler(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationStructureChangedEventHandler handler);

    new void RemoveStructureChangedEventHandler(IUIAutomationElement element, IUIAutomationStructureChangedEventHandler handler);

    new void AddFocusChangedEventHandler(IUIAutomationCacheRequest cacheRequest, IUIAutomationFocusChangedEventHandler handler);

    new void RemoveFocusChangedEventHandler(IUIAutomationFocusChangedEventHandler handler);

    new void RemoveAllEventHandlers();

    new unsafe SAFEARRAY* IntNativeArrayToSafeArray([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] array, int arrayCount);

    new unsafe int IntSafeArrayToNativeArray(SAFEARRAY* intArray, int** array);

    [return: MarshalAs(UnmanagedType.Struct)]
    new object RectToVariant(RECT rc);

    new RECT VariantToRect([MarshalAs(UnmanagedType.Struct)] object var);

    new unsafe int SafeArrayToRectNativeArray(SAFEARRAY* rects, RECT** rectArray);

    [return: MarshalAs(UnmanagedType.IUnknown)]
    new object CreateProxyFactoryEntry([MarshalAs(UnmanagedType.IUnknown)] object factory);

    new object ProxyFactoryMapping { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

    new BSTR GetPropertyProgrammaticName(UIA_PROPERTY_ID property);

    new BSTR GetPatternProgrammaticName(UIA_PATTERN_ID pattern);

    new unsafe void PollForPotentialSupportedPatterns(IUIAutomationElement pElement, out SAFEARRAY* patternIds, out SAFEARRAY* patternNames);

    new unsafe void PollForPotentialSupportedProperties(IUIAutomationElement pElement, out SAFEARRAY* propertyIds, out SAFEARRAY* propertyNames);

    new BOOL CheckNotSupported([MarshalAs(UnmanagedType.Struct)] object value);

    new object ReservedNotSupportedValue { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

    new object ReservedMixedAttributeValue { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

    new IUIAutomationElement ElementFromIAccessible([MarshalAs(UnmanagedType.IUnknown)] object accessible, int childId);

    new IUIAutomationElement ElementFromIAccessibleBuildCache([MarshalAs(UnmanagedType.IUnknown)] object accessible, int childId, IUIAutomationCacheRequest cacheRequest);

    BOOL AutoSetFocus { get; set; }

    uint ConnectionTimeout { get; set; }

    uint TransactionTimeout { get; set; }
}

/// <summary>
/// One element of the UI Automation tree. Current* properties ask the provider now (a cross-process call); Cached* ones read what a cache request fetched and throw when the property was not cached.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationElement
{
    void SetFocus();

    unsafe SAFEARRAY* GetRuntimeId();

    IUIAutomationElement FindFirst(TreeScope scope, IUIAutomationCondition condition);

    IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition);

    IUIAutomationElement FindFirstBuildCache(TreeScope scope, IUIAutomationCondition condition, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElementArray FindAllBuildCache(TreeScope scope, IUIAutomationCondition condition, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement BuildUpdatedCache(IUIAutomationCacheRequest cacheRequest);

    [return: MarshalAs(UnmanagedType.Struct)]
    object GetCurrentPropertyValue(UIA_PROPERTY_ID propertyId);

    [return: MarshalAs(UnmanagedType.Struct)]
    object GetCurrentPropertyValueEx(UIA_PROPERTY_ID propertyId, BOOL ignoreDefaultValue);

    [return: MarshalAs(UnmanagedType.Struct)]
    object GetCachedPropertyValue(UIA_PROPERTY_ID propertyId);

    [return: MarshalAs(UnmanagedType.Struct)]
    object GetCachedPropertyValueEx(UIA_PROPERTY_ID propertyId, BOOL ignoreDefaultValue);

    unsafe void GetCurrentPatternAs(UIA_PATTERN_ID patternId, Guid* riid, out void* patternObject);

    unsafe void GetCachedPatternAs(UIA_PATTERN_ID patternId, Guid* riid, out void* patternObject);

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetCurrentPattern(UIA_PATTERN_ID patternId);

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetCachedPattern(UIA_PATTERN_ID patternId);

    IUIAutomationElement GetCachedParent();

    IUIAutomationElementArray GetCachedChildren();

    int CurrentProcessId { get; }

    UIA_CONTROLTYPE_ID CurrentControlType { get; }

    BSTR CurrentLocalizedControlType { get; }

    BSTR CurrentName { get; }

    BSTR CurrentAcceleratorKey { get; }

    BSTR CurrentAccessKey { get; }

    BOOL CurrentHasKeyboardFocus { get; }

    BOOL CurrentIsKeyboardFocusable { get; }

    BOOL CurrentIsEnabled { get; }

    BSTR CurrentAutomationId { get; }

    BSTR CurrentClassName { get; }

    BSTR CurrentHelpText { get; }

    int CurrentCulture { get; }

    BOOL CurrentIsControlElement { get; }

    BOOL CurrentIsContentElement { get; }

    BOOL CurrentIsPassword { get; }

    HWND CurrentNativeWindowHandle { get; }

    BSTR CurrentItemType { get; }

    BOOL CurrentIsOffscreen { get; }

    OrientationType CurrentOrientation { get; }

    BSTR CurrentFrameworkId { get; }

    BOOL CurrentIsRequiredForForm { get; }

    BSTR CurrentItemStatus { get; }

    RECT CurrentBoundingRectangle { get; }

    IUIAutomationElement CurrentLabeledBy { get; }

    BSTR CurrentAriaRole { get; }

    BSTR CurrentAriaProperties { get; }

    BOOL CurrentIsDataValidForForm { get; }

    IUIAutomationElementArray CurrentControllerFor { get; }

    IUIAutomationElementArray CurrentDescribedBy { get; }

    IUIAutomationElementArray CurrentFlowsTo { get; }

    BSTR CurrentProviderDescription { get; }

    int CachedProcessId { get; }

    UIA_CONTROLTYPE_ID CachedControlType { get; }

    BSTR CachedLocalizedControlType { get; }

    BSTR CachedName { get; }

    BSTR CachedAcceleratorKey { get; }

    BSTR CachedAccessKey { get; }

    BOOL CachedHasKeyboardFocus { get; }

    BOOL CachedIsKeyboardFocusable { get; }

    BOOL CachedIsEnabled { get; }

    BSTR CachedAutomationId { get; }

    BSTR CachedClassName { get; }

    BSTR CachedHelpText { get; }

    int CachedCulture { get; }

    BOOL CachedIsControlElement { get; }

    BOOL CachedIsContentElement { get; }

    BOOL CachedIsPassword { get; }

    HWND CachedNativeWindowHandle { get; }

    BSTR CachedItemType { get; }

    BOOL CachedIsOffscreen { get; }

    OrientationType CachedOrientation { get; }

    BSTR CachedFrameworkId { get; }

    BOOL CachedIsRequiredForForm { get; }

    BSTR CachedItemStatus { get; }

    RECT CachedBoundingRectangle { get; }

    IUIAutomationElement CachedLabeledBy { get; }

    BSTR CachedAriaRole { get; }

    BSTR CachedAriaProperties { get; }

    BOOL CachedIsDataValidForForm { get; }

    IUIAutomationElementArray CachedControllerFor { get; }

    IUIAutomationElementArray CachedDescribedBy { get; }

    IUIAutomationElementArray CachedFlowsTo { get; }

    BSTR CachedProviderDescription { get; }

    BOOL GetClickablePoint(out Point clickable);
}

/// <summary>
/// A collection of elements, as FindAll returns it.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("14314595-B4BC-4055-95F2-58F2E42C9855")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationElementArray
{
    int Length { get; }

    IUIAutomationElement GetElement(int index);
}

/// <summary>
/// A filter for finding and walking elements; it has no members of its own.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("352FFBA8-0973-437C-A61F-F64CAFD81DF9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationCondition
{

}

/// <summary>
/// The properties and patterns to fetch in one call along with an element.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("B32A92B5-BC25-4078-9C08-D7EE95C48E03")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationCacheRequest
{
    void AddProperty(UIA_PROPERTY_ID propertyId);

    void AddPattern(UIA_PATTERN_ID patternId);

    IUIAutomationCacheRequest Clone();

    TreeScope TreeScope { get; set; }

    IUIAutomationCondition TreeFilter { get; set; }

    AutomationElementMode AutomationElementMode { get; set; }
}

/// <summary>
/// Moves through the tree in one view (raw, control or content). A missing neighbour comes back as null.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("4042C624-389C-4AFC-A630-9DF854A541FC")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTreeWalker
{
    IUIAutomationElement GetParentElement(IUIAutomationElement element);

    IUIAutomationElement GetFirstChildElement(IUIAutomationElement element);

    IUIAutomationElement GetLastChildElement(IUIAutomationElement element);

    IUIAutomationElement GetNextSiblingElement(IUIAutomationElement element);

    IUIAutomationElement GetPreviousSiblingElement(IUIAutomationElement element);

    IUIAutomationElement NormalizeElement(IUIAutomationElement element);

    IUIAutomationElement GetParentElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement GetFirstChildElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement GetLastChildElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement GetNextSiblingElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement GetPreviousSiblingElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement NormalizeElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationCondition Condition { get; }
}

/// <summary>
/// Scrolling of a scrollable element. Percentages run from 0 to 100, and -1 (UIA_ScrollPatternNoScroll) leaves an axis where it is.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("88F4D42A-E881-459D-A77C-73BBBB7E02DC")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationScrollPattern
{
    void Scroll(ScrollAmount horizontalAmount, ScrollAmount verticalAmount);

    void SetScrollPercent(double horizontalPercent, double verticalPercent);

    double CurrentHorizontalScrollPercent { get; }

    double CurrentVerticalScrollPercent { get; }

    double CurrentHorizontalViewSize { get; }

    double CurrentVerticalViewSize { get; }

    BOOL CurrentHorizontallyScrollable { get; }

    BOOL CurrentVerticallyScrollable { get; }

    double CachedHorizontalScrollPercent { get; }

    double CachedVerticalScrollPercent { get; }

    double CachedHorizontalViewSize { get; }

    double CachedVerticalViewSize { get; }

    BOOL CachedHorizontallyScrollable { get; }

    BOOL CachedVerticallyScrollable { get; }
}

/// <summary>
/// Receives automation events registered with AddAutomationEventHandler.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("146C3C17-F12E-4E22-8C27-F894B9B79C69")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationEventHandler
{
    void HandleAutomationEvent(IUIAutomationElement sender, UIA_EVENT_ID eventId);
}

/// <summary>
/// Receives property-changed events.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("40CD37D4-C756-4B0C-8C6F-BDDFEEB13B50")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationPropertyChangedEventHandler
{
    void HandlePropertyChangedEvent(IUIAutomationElement sender, UIA_PROPERTY_ID propertyId, [MarshalAs(UnmanagedType.Struct)] object newValue);
}

/// <summary>
/// Receives structure-changed events.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("E81D1B4E-11C5-42F8-9754-E7036C79F054")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationStructureChangedEventHandler
{
    unsafe void HandleStructureChangedEvent(IUIAutomationElement sender, StructureChangeType changeType, SAFEARRAY* runtimeId);
}

/// <summary>
/// Receives focus-changed events registered with AddFocusChangedEventHandler. Called on a UI Automation thread.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.1")]
[ComImport]
[Guid("C270F6B5-5C69-4290-9745-7A7F97169468")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationFocusChangedEventHandler
{
    void HandleFocusChangedEvent(IUIAutomationElement sender);
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum StructureChangeType : int
{
    StructureChangeType_ChildAdded = 0,
    StructureChangeType_ChildRemoved = 1,
    StructureChangeType_ChildrenInvalidated = 2,
    StructureChangeType_ChildrenBulkAdded = 3,
    StructureChangeType_ChildrenBulkRemoved = 4,
    StructureChangeType_ChildrenReordered = 5,
}

/// <summary>The UI Automation client object of Windows 8 and later (IUIAutomation2 and up).</summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows8.0")]
[ComImport]
[Guid("E22AD333-B25F-460C-83D0-0581107395C9")]
public class CUIAutomation8
{
}
