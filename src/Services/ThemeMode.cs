namespace ManagerUiMvc.Services;

public enum ThemeMode
{
    Light,
    Dark
}
