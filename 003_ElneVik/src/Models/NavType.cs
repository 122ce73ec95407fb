using System;

namespace ElneVik.Models
{
    /// <summary>
    /// Стандартные действия интерфейса
    /// </summary>
    public enum NavType
    {
        // Значение по умолчанию
        Default =           0x00,
        /// <summary>
        /// Quick-access menu slots 1–3.
        /// </summary>
        FastMenu1 =         0x01,
        FastMenu2 =         0x02,
        FastMenu3 =         0x03,
        // Создать конфигурацию
        CreateConfig =      0x04,
        // Хранилище
        Storage =           0x05,
        // Перейти в меню подключения
        Connect =           0x06,
        // Выйти из приложения
        Exit =              0x07,
        // Перейти в меню выбора
        SelectMenu =        0x08,
        // Выйти из сессии
        Logout =            0x09,
        // Построить графики
        Plot =              0x0A,
        // Перейти в меню для считывания всего
        All =               0x0B,
        // Перейти в меню для считывания одного параметра
        Single =            0x0C,
        // Перейти в меню для шаблона
        SelectModel =       0x0D,
        // Перейти в меню для чтения
        Read =              0x0E,
        // Перейти в меню для записи
        Write =             0x0F,
    }
}
