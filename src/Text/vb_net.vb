' Tracks an owner's Decimal balance, which changes only when Deposit adds an amount through Add;
' Entry pairs an amount with a note.
Imports System

Namespace Samples.Accounts

    Public Structure Entry
        Public Amount As Decimal
        Public Note As String
    End Structure

    Public Class Account
        Private balance As Decimal
        Private ownerName As String

        Public Sub New(name As String)
            ownerName = name
        End Sub

        Public Property Owner() As String
            Get
                Return ownerName
            End Get
            Set(value As String)
                ownerName = value
            End Set
        End Property

        Public Sub Deposit(amount As Decimal)
            ' No sign check, so a negative amount lowers the balance; a sum beyond Decimal range
            ' throws OverflowException.
            balance = Add(balance, amount)
        End Sub

        Public Function Add(x As Decimal, y As Decimal) As Decimal
            Return x + y
        End Function
    End Class

End Namespace
