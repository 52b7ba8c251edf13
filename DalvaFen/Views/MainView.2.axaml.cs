namespace DalvaFen.Views;

using Avalonia.Controls;

public partial class MainView : UserControl;
