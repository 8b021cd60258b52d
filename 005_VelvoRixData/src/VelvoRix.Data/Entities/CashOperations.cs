/*
 * Kinds of cash-desk money movement, each with Russian display text: supplier payments and
 * refunds, deposits, withdrawals, expenses, transfers, salary advances and payouts, and
 * shift-change differences.
 */
using System.ComponentModel.DataAnnotations;

namespace VelvoRix.Data.Entities;

public enum CashOperationKind
{
   [Caption("Оплата поставщику")] SupplierPayment,
   [Caption("Возврат от поставщика")] SupplierRefund,
   [Caption("Внесение денег")] Deposit,
   [Caption("Изъятие денег")] Withdrawal,
   [Caption("Расход")] Expense,
   [Caption("Перемещение из кассы")] TransferOut,
   [Caption("Перемещение в кассу")] TransferIn,
   [Caption("Аванс сотруднику")] SalaryAdvance,
   [Caption("Выплата зарплаты")] SalaryPayout,
   [Caption("Расхождение при пересменке")] ShiftDifference,
}
