using System;

namespace ElneVik
{
    /// <summary>
    /// Тип команды преобразователю
    /// (Тип команды нужен, чтобы при инициализации связи определить тип преобразователя,
    /// а команда только если тип известен)
    /// </summary>
    public enum Command
    {
        // Отсутствует команда
        None =              0x00,
        // Select MENU key
        Menu =              0x01,
        // Select ENTER key
        Enter =             0x02,
        // Select UP key
        Up =                0x03,
        // Select DOWN key
        Down =              0x04,
        // Select RUN key
        Run =               0x05,
        // Select STOP/RESET key
        Stop =              0x06,
        // Перейти в режим автомата
        Auto =              0x07,
        // Назад
        Back = 0x08
    }
    // конец команды преобразователю
    /// <summary>
    /// Типы ответов от преобразователя
    /// </summary>
    public enum AnswerType
    {
        /// <summary>
        /// Indicator state report.
        /// </summary>
        State,
        // Готовность к приему (Error1)
        ReadReady,        
        // Пакет чтения готов
        ReadPacket,        
        // Пакет записи, который нужно записать
        WritePacket,      
        // Готовность к приему (Error2)
        WriteReady
    }
    /// <summary>
    /// Тип состояния преобразователя (РАБОТА СТОП АВТО СООБЩЕНИЕ\ИНДИКАТОР)
    /// </summary>
    public enum State
    {
        // Состояние сообщения (не удалось определить состояние)
        Message = 0,
        // Состояние автомата
        Auto = 1,
        // Состояние пуска
        Run = 2,
        // Состояние остановки
        Stop = 3
    }
    /// <summary>
    /// Тип сообщения преобразователя (НОРМА\ДВИГ ПЕРЕГРЕТ\ДАТЧИК ПЕРЕГРЕТ)
    /// </summary>
    public enum AlarmState
    {
        // Свободное состояние
        Typical = 0x00,
        // Авария
        Alarm = 0x01,
        // Перегрев двигателя
        OverHeat = 0x02,
    }
    /// <summary>
    /// Элемента в меню преобразователя
    /// </summary>
    public enum Menu
    {
        Status = 0,
        Quick = 1,
        General = 2
    }
    /// <summary>
    /// Undefined is -1. GetArrayBySetup and FillArrayBySetup treat anything other than Setup1,
    /// including Undefined, as set 2.
    /// </summary>
    public enum Setup
    {
        Undefined = -1,
        Setup1 = 0,
        Setup2 = 1
    }
    /// <summary>
    /// Типы значений в представлении преобразователя
    /// example: enum = 15A
    /// </summary>
    public enum ValueType
    {
        // без размерности (числовой) 
        Enum = 0,
        // Процент
        Proc = 1,
        // частоты (Гц)
        Hz = 2,
        // тока (А)
        A = 3,
        // напряжения (В)
        V = 4,
        // мощности (кВт)
        kW = 5,
        // мощности (л.с.)
        hp = 6,
        // времени (сек) 
        s = 7,
        // скорости (rev/min)
        rpm = 8,
        
    }
    /// <summary>
    /// Статусы процедуры инициализации
    /// </summary>
    public enum InitState
    {
        /// <summary>
        /// Zero is Undefined, so a default InitState means initialization has not finished.
        /// </summary>
        Undefined = 0,      // Неизветно
        Error = 1,          // При инициализации произошла ошибка
        Ok = 2,             // Инициализация закончена успешно
    }
    /// <summary>
    /// Результат записи параметра в преобразователь
    /// </summary>
    public enum WriteResponse
    {
        /// <summary>
        /// Ordinal values are implicit, so reordering the members changes their numbers.
        /// </summary>
        Error,     // Ошибка (неудалось записать, не опознали переменную, за диапазоном и т.д.)
        BadName,   // Сообщение ERROR 1 (или 2)
        Undefined, // При отправки на запись появилось неизвестное сообщение
        OK         // Ошибок нет, при повторном чтении
    }
    /// <summary>
    /// Процесс, выполняемый преобразователем
    /// </summary>
    public enum FVCprocess
    {
        /// <summary>
        /// Zero means idle; the converter runs one process at a time.
        /// </summary>
        None = 0,
        Connect,
        Init,
        Update,
        Read,
        Write
    }
}
